/*
 * Builds slab-edge geometry along the boundary of a Revit floor, either as native railings or as
 * one DirectShape swept from a 2D profile. The floor's upward-facing planar faces supply edges.
 * Edges shared by two such faces cancel out, and the rest are chained into closed loops, with
 * outer loops made counterclockwise and holes clockwise. Railing mode creates railings per loop
 * after deleting earlier railings whose Comments carry this floor's tag. The profile modes turn a
 * loaded profile family or picked detail curves into anchored 2D loops and sweep them along each
 * boundary loop, falling back to per-segment lofts. ExecuteBatch runs Execute once per floor and
 * sums the per-floor counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace FenbeVel
{
    /// <summary>
    /// Stateless entry point: every call works only on the document and request it is given, and
    /// all working data lives in the private nested classes at the end.
    /// </summary>
    public static class SlabEdgeEngine
    {
        /// <summary>
        /// Distance tolerance of 2 mm, in feet, used to join curve endpoints, to drop
        /// near-duplicate path vertices and profile edges, and to test whether points lie on the
        /// profile plane.
        /// </summary>
        private static readonly double EdgeToleranceFeet = DCQUnitUtils.MmToFeet(2.0);
        /// <summary>
        /// Grid size of 1 mm, in feet, that curve signatures are rounded to, so that coincident
        /// edges coming from different faces produce identical text.
        /// </summary>
        private static readonly double SignatureToleranceFeet = DCQUnitUtils.MmToFeet(1.0);
        /// <summary>
        /// Minimum Z component of a planar face normal for the face to count as a top face; 0.98
        /// admits faces tilted up to about 11.5 degrees from horizontal.
        /// </summary>
        private const double HorizontalFaceTolerance = 0.98;
        /// <summary>
        /// Written to DirectShape.ApplicationId on created shapes; FindExistingDirectShape matches
        /// it together with the per-floor data id.
        /// </summary>
        private const string DirectShapeAppId = "FenbeVel.31.SlabEdge";
        /// <summary>
        /// Prefix of the tag written into each created railing's Comments parameter;
        /// DeleteManagedRailings later finds earlier railings for the same floor by an exact match
        /// on it.
        /// </summary>
        private const string ManagedRailingTagPrefix = "FenbeVel.31.SlabEdge.Railing";
        /// <summary>
        /// Category that a family symbol or its family must have to be accepted as a loaded
        /// profile.
        /// </summary>
        private const BuiltInCategory LoadedProfileCategory = BuiltInCategory.OST_ProfileFamilies;

        /// <summary>
        /// Runs Execute once per distinct valid floor id, each time on a copy of the template
        /// request that carries that floor's id. Every counter is summed. A floor counts as
        /// succeeded or failed by its own result. The batch succeeds only when the summed error
        /// count is zero.
        /// </summary>
        public static SlabEdgeResult ExecuteBatch(
            Document doc,
            IReadOnlyList<ElementId> floorIds,
            SlabEdgeRequest templateRequest)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (templateRequest == null) throw new ArgumentNullException(nameof(templateRequest));

            // Null input becomes an empty list, and invalid or repeated ids are dropped, so
            // FloorCount is the number of floors actually processed. With no ids left the loop
            // body never runs and the result reports success with all counts at zero.
            List<ElementId> ids = (floorIds ?? Array.Empty<ElementId>())
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct()
                .ToList();

            var batch = new SlabEdgeResult
            {
                ModeName = templateRequest.Mode.ToString(),
                FloorCount = ids.Count
            };
            var sw = Stopwatch.StartNew();

            foreach (ElementId floorId in ids)
            {
                // A fresh request per floor keeps floors from sharing the detail-curve id list or
                // a FloorId.
                SlabEdgeRequest singleRequest = CloneRequestForFloor(templateRequest, floorId);
                SlabEdgeResult single = Execute(doc, singleRequest);

                batch.PerimeterLoopCount += single.PerimeterLoopCount;
                batch.SegmentCount += single.SegmentCount;
                batch.CreatedSlabEdgeCount += single.CreatedSlabEdgeCount;
                batch.CreatedRailingCount += single.CreatedRailingCount;
                batch.CreatedDirectShapeCount += single.CreatedDirectShapeCount;
                batch.PreparedRailingPathCount += single.PreparedRailingPathCount;
                batch.TotalPerimeterFeet += single.TotalPerimeterFeet;
                batch.ErrorCount += single.ErrorCount;
                if (single.Success) batch.SuccessFloorCount++;
                else batch.FailedFloorCount++;

                // The floor is looked up again only for its display name; if the id no longer
                // resolves to a Floor, the label falls back to the numeric id.
                Floor floor = doc.GetElement(floorId) as Floor;
                string floorLabel = floor?.Name ?? $"Floor {floorId.Value}";
                string status = single.Success ? "OK" : "FAIL";
                batch.Messages.Add($"[{status}] {floorLabel} (Id {floorId.Value})");
                foreach (string message in single.Messages)
                {
                    // Per-floor messages are indented by two spaces under the floor's status line
                    // so the batch log groups them.
                    batch.Messages.Add("  " + message);
                }
            }

            // Success comes from the summed ErrorCount rather than from FailedFloorCount; both
            // reflect the same per-floor error counts.
            batch.Success = batch.ErrorCount == 0;
            batch.Elapsed = sw.Elapsed;
            return batch;
        }

        /// <summary>
        /// Processes one floor. It resolves the Floor, extracts its oriented boundary loops,
        /// records loop, segment and length totals, and then dispatches on Mode. Success means
        /// ErrorCount stayed zero through every step. Early failures return before the floor
        /// summary messages are added.
        /// </summary>
        public static SlabEdgeResult Execute(Document doc, SlabEdgeRequest request)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (request == null) throw new ArgumentNullException(nameof(request));

            var sw = Stopwatch.StartNew();
            var result = new SlabEdgeResult { ModeName = request.Mode.ToString(), FloorCount = 1 };
            // A missing id or a non-floor element ends the run with one error and no model
            // changes.
            if (!(doc.GetElement(request.FloorId) is Floor floor))
            {
                result.ErrorCount++;
                result.Messages.Add("Selection hien tai khong phai Floor hop le.");
                result.Elapsed = sw.Elapsed;
                return result;
            }

            // Boundary extraction happens before any transaction, so a floor whose edges do not
            // form closed loops leaves the document untouched.
            if (!TryExtractBoundaryLoops(floor, out PerimeterData perimeter, out string reason))
            {
                result.ErrorCount++;
                result.Messages.Add(reason);
                result.Elapsed = sw.Elapsed;
                return result;
            }

            result.PerimeterLoopCount = perimeter.Loops.Count;
            result.SegmentCount = perimeter.Loops.Sum(x => x.Curves.Count);
            // Perimeter length is the sum of the boundary curve lengths in feet, with null curves
            // counted as zero; it is converted to millimetres only for the message below.
            result.TotalPerimeterFeet = perimeter.Loops.Sum(x => x.Curves.Sum(c => c?.Length ?? 0));

            // Only the three listed modes do any work; any other enum value adds one error and
            // still reaches the summary lines.
            switch (request.Mode)
            {
                case SlabEdgeCreationMode.UseRailing:
                    CreateRailing(doc, floor, request, perimeter, result);
                    break;
                case SlabEdgeCreationMode.UseLoadedProfile:
                    CreateLoadedProfileShape(doc, request, perimeter, result);
                    break;
                case SlabEdgeCreationMode.UseDetailLineProfile:
                    CreateDetailLineProfileShape(doc, request, perimeter, result);
                    break;
                default:
                    result.ErrorCount++;
                    result.Messages.Add("Mode khong hop le.");
                    break;
            }

            // The per-floor success and failure counters are set as 1/0 so ExecuteBatch can add
            // them directly.
            result.Success = result.ErrorCount == 0;
            result.SuccessFloorCount = result.Success ? 1 : 0;
            result.FailedFloorCount = result.Success ? 0 : 1;
            result.Messages.Add($"Floor: {floor.Name} (Id {floor.Id.Value})");
            result.Messages.Add($"Boundary loops: {result.PerimeterLoopCount}");
            result.Messages.Add($"Perimeter length: {DCQUnitUtils.FeetToMm(result.TotalPerimeterFeet):F0} mm");
            result.Elapsed = sw.Elapsed;
            return result;
        }

        /// <summary>
        /// Creates native railings along every boundary loop with the requested railing type.
        /// Earlier railings this code tagged for the same floor are deleted first, so a rerun
        /// replaces them instead of stacking duplicates. The deletion and the new railings share
        /// one transaction.
        /// </summary>
        private static void CreateRailing(Document doc, Floor floor, SlabEdgeRequest request, PerimeterData perimeter, SlabEdgeResult result)
        {
            RailingType railingType = doc.GetElement(request.RailingTypeId) as RailingType;
            if (railingType == null)
            {
                result.ErrorCount++;
                result.Messages.Add("Chua chon RailingType hop le.");
                return;
            }

            // An explicitly chosen level wins; otherwise the railings sit on the floor's own
            // level.
            ElementId baseLevelId = request.LevelId != ElementId.InvalidElementId
                ? request.LevelId
                : floor.LevelId;

            AQTransactionUtils.RunSuppressWarnings(doc, "31.SlabEdge - Create Railing", () =>
            {
                // Deletion runs inside the same transaction as creation, so the old railings are
                // removed only together with the new ones being created.
                DeleteManagedRailings(doc, request.FloorId);
                foreach (PerimeterLoopData loop in perimeter.Loops)
                {
                    // One railing per boundary loop, so a floor with an opening also gets a
                    // railing around the opening; a null result is skipped and not counted.
                    Railing railing = Railing.Create(doc, loop.CurveLoop, railingType.Id, baseLevelId);
                    if (railing == null) continue;
                    // Only the first writable ElementId parameter among the candidates receives
                    // the level.
                    TrySetElementIdParameter(
                        railing,
                        baseLevelId,
                        BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM,
                        BuiltInParameter.FAMILY_LEVEL_PARAM);
                    // The offset goes to the first writable double parameter found, trying the
                    // base offset before the height offset, so only one of the two is ever set.
                    TrySetDoubleParameter(
                        railing,
                        request.LevelOffsetFeet,
                        BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM,
                        BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET);
                    // The Comments tag is how DeleteManagedRailings recognises this railing on a
                    // later run; editing that comment detaches the railing from automatic
                    // replacement.
                    TrySetStringParameter(
                        railing,
                        GetManagedRailingTag(request.FloorId),
                        BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    result.CreatedRailingCount++;
                }
            });

            // Counts boundary curves, not railings: a floor with one rectangular loop reports 4
            // prepared paths and 1 created railing.
            result.PreparedRailingPathCount = perimeter.Loops.Sum(x => x.Curves.Count);
            result.Messages.Add("Created native railing(s) by type: " + railingType.Name);
            if (baseLevelId != ElementId.InvalidElementId)
            {
                result.Messages.Add($"Railing base level: {(doc.GetElement(baseLevelId)?.Name ?? "(Unknown)")} | Offset: {DCQUnitUtils.FeetToMm(request.LevelOffsetFeet):F0} mm");
            }
        }

        /// <summary>
        /// Validates that the chosen symbol belongs to a profile family, reads its curves into a
        /// ProfileData, and sweeps it along the perimeter into a DirectShape tagged for this floor
        /// and mode.
        /// </summary>
        private static void CreateLoadedProfileShape(Document doc, SlabEdgeRequest request, PerimeterData perimeter, SlabEdgeResult result)
        {
            // A missing id, a non-symbol element and a symbol of the wrong category all produce
            // the same single error.
            if (!(doc.GetElement(request.LoadedProfileSymbolId) is FamilySymbol symbol) || !IsLoadedProfileSymbol(symbol))
            {
                result.ErrorCount++;
                result.Messages.Add("Chua chon Loaded Profile hop le.");
                return;
            }

            // Opens the family document; this runs before CreateGeneratedProfileShape opens its
            // transaction, since Revit's EditFamily cannot be called while the host document has
            // an open transaction.
            if (!TryBuildLoadedProfile(doc, request, symbol, request.ProfileAnchor, out ProfileData profile, out string reason))
            {
                result.ErrorCount++;
                result.Messages.Add(reason);
                return;
            }

            // A null path elevation keeps the sweep at the height of the floor's top face; a level
            // shifts it to that level's elevation plus the offset.
            CreateGeneratedProfileShape(
                doc,
                request,
                perimeter,
                profile,
                GetPathElevation(doc, request),
                GetGeneratedShapeTag(request.Mode, request.FloorId),
                "31.SlabEdge Loaded Profile - " + symbol.Name,
                result);

            result.Messages.Add("Loaded profile: " + symbol.FamilyName + " : " + symbol.Name);
        }

        /// <summary>
        /// Same flow as the loaded-profile mode, but the profile comes from detail curves picked in
        /// the host document, so no family document is opened.
        /// </summary>
        private static void CreateDetailLineProfileShape(Document doc, SlabEdgeRequest request, PerimeterData perimeter, SlabEdgeResult result)
        {
            if (!TryBuildDetailProfile(doc, request, request.DetailProfileCurveIds, request.ProfileAnchor, out ProfileData profile, out string reason))
            {
                result.ErrorCount++;
                result.Messages.Add(reason);
                return;
            }

            CreateGeneratedProfileShape(
                doc,
                request,
                perimeter,
                profile,
                GetPathElevation(doc, request),
                GetGeneratedShapeTag(request.Mode, request.FloorId),
                "31.SlabEdge Detail Profile",
                result);

            result.Messages.Add($"Detail profile loops: {profile.Loops.Count}");
            result.Messages.Add($"Detail profile vertices: {profile.Loops.Sum(x => x.Points.Count)}");
        }

        /// <summary>
        /// Builds all sweep solids first, outside any transaction, and only opens a transaction
        /// when at least one solid exists. Inside it, it reuses or creates the DirectShape and
        /// replaces its geometry. When the solid list is empty the document is left unchanged and
        /// one error is recorded.
        /// </summary>
        private static void CreateGeneratedProfileShape(
            Document doc,
            SlabEdgeRequest request,
            PerimeterData perimeter,
            ProfileData profile,
            double? targetElevation,
            string dataId,
            string directShapeName,
            SlabEdgeResult result)
        {
            // Arcs are split into at least 4 chords even when the request asks for fewer, which
            // keeps curved edges from collapsing to a single chord in the loft fallback.
            List<Solid> solids = BuildSweepSolids(
                perimeter,
                profile,
                Math.Max(4, request.ArcApproxSegmentCount),
                targetElevation,
                result);

            if (solids.Count == 0)
            {
                result.ErrorCount++;
                result.Messages.Add("Khong tao duoc solid nao tu profile da chon.");
                return;
            }

            AQTransactionUtils.RunSuppressWarnings(doc, "31.SlabEdge - Create Generated Shape", () =>
            {
                // With replacement enabled, the shape created on an earlier run for this floor and
                // mode is reused, so its element id stays the same; without it, every run adds a
                // new DirectShape.
                DirectShape shape = request.ReplaceExistingGeneratedShape
                    ? FindExistingDirectShape(doc, dataId)
                    : null;
                // CreatedDirectShapeCount counts only new elements; reusing an existing shape adds
                // nothing to it.
                if (shape == null)
                {
                    shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    shape.ApplicationId = DirectShapeAppId;
                    shape.ApplicationDataId = dataId;
                    result.CreatedDirectShapeCount++;
                }

                shape.Name = directShapeName;
                // SetShape replaces the whole geometry list, so all loops of the floor end up in
                // one element as separate solids.
                shape.SetShape(solids.Cast<GeometryObject>().ToList());
            });

            result.Messages.Add("Generated sweep shape: " + directShapeName);
            result.Messages.Add("Profile anchor: " + profile.AnchorLabel);
            result.Messages.Add($"Profile loops: {profile.Loops.Count}");
            result.Messages.Add($"Profile size: {DCQUnitUtils.FeetToMm(profile.WidthFeet):F0} x {DCQUnitUtils.FeetToMm(profile.HeightFeet):F0} mm");
            if (targetElevation.HasValue)
            {
                result.Messages.Add($"Profile path elevation: {DCQUnitUtils.FeetToMm(targetElevation.Value):F0} mm");
            }
        }

        /// <summary>
        /// Returns the absolute height the sweep path should sit at, or null to keep the path at
        /// the floor's top face. Example: a level at 3000 mm with a 50 mm offset gives 3050 mm, in
        /// feet. The offset is ignored when no valid level is set.
        /// </summary>
        private static double? GetPathElevation(Document doc, SlabEdgeRequest request)
        {
            if (request.LevelId == ElementId.InvalidElementId)
            {
                return null;
            }

            if (!(doc.GetElement(request.LevelId) is Level level))
            {
                return null;
            }

            // ProjectElevation is measured from the project base point, the same reference as
            // model coordinates, so the sum can be compared directly with curve Z values.
            return level.ProjectElevation + request.LevelOffsetFeet;
        }

        /// <summary>
        /// Produces solids for every perimeter loop. It first tries one exact sweep along the
        /// loop's real curves. If that throws or yields no volume, it approximates the loop by
        /// straight chords and lofts the profile between consecutive chord vertices. Loft pieces
        /// that throw are skipped with a message, so a loop can end up with gaps.
        /// </summary>
        private static List<Solid> BuildSweepSolids(PerimeterData perimeter, ProfileData profile, int arcApproxSegmentCount, double? targetElevation, SlabEdgeResult result)
        {
            var solids = new List<Solid>();
            foreach (PerimeterLoopData perimeterLoop in perimeter.Loops)
            {
                try
                {
                    Solid exactSolid = BuildCurveDrivenSweepSolid(perimeterLoop, profile, targetElevation);
                    // The exact sweep is kept only with positive volume; a null or empty result
                    // falls through to the loft path without a message, while an exception adds
                    // one.
                    if (exactSolid is not null && exactSolid.Volume > 1e-9)
                    {
                        solids.Add(exactSolid);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("SlabEdge.BuildCurveDrivenSweepSolid", ex);
                    result.Messages.Add("One boundary loop could not be created by curve-driven sweep, fallback to loft approximation.");
                }

                // The loft fallback needs at least three distinct vertices to form a closed
                // polygon; shorter paths leave that loop without geometry.
                List<XYZ> path = BuildLoopPathVertices(perimeterLoop.Curves, arcApproxSegmentCount);
                if (path.Count < 3)
                {
                    continue;
                }

                // Each vertex gets its own section, oriented along the bisector of its
                // neighbouring chords.
                List<SectionProfileData> sections = BuildSectionProfiles(path, perimeterLoop.OrientationSign, profile, targetElevation);
                // A section count that differs from the vertex count would misalign the index
                // pairs below, so the loop is skipped.
                if (sections.Count != path.Count)
                {
                    continue;
                }

                // The modulo makes the last vertex loft back to the first, which closes the ring.
                for (int i = 0; i < path.Count; i++)
                {
                    int next = (i + 1) % path.Count;
                    XYZ startPoint = sections[i].Origin;
                    XYZ endPoint = sections[next].Origin;
                    double segmentLength = startPoint.DistanceTo(endPoint);
                    // Chords of 2 mm or less are skipped because lofting between almost coincident
                    // sections tends to fail or yield no volume.
                    if (segmentLength <= EdgeToleranceFeet) continue;

                    try
                    {
                        Solid solid = BuildLoftedSegmentSolid(profile, sections[i], sections[next]);
                        if (solid != null && solid.Volume > 1e-9)
                        {
                            solids.Add(solid);
                        }
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("SlabEdge.BuildSweepSolids", ex);
                        result.Messages.Add($"Skipped one joined segment while sweeping profile. Segment length: {DCQUnitUtils.FeetToMm(segmentLength):F0} mm");
                    }
                }
            }

            return solids;
        }

        /// <summary>
        /// Sweeps the profile along the loop's own curves, elevated if requested. The profile is
        /// placed at the start of the first curve in a plane spanned by the outward and up
        /// directions, with the curve tangent as the section normal. Returns null when the loop,
        /// tangent, outward direction or section loops cannot be formed.
        /// </summary>
        private static Solid BuildCurveDrivenSweepSolid(PerimeterLoopData perimeterLoop, ProfileData profile, double? targetElevation)
        {
            // The path must contain curves and the profile must have loops.
            if (perimeterLoop?.CurveLoop == null || perimeterLoop.Curves.Count == 0 || profile?.Loops.Count == 0)
            {
                return null;
            }

            CurveLoop pathLoop = CreateSweepPathAtElevation(perimeterLoop.CurveLoop, targetElevation);

            Curve startCurve = pathLoop.FirstOrDefault();
            if (startCurve == null)
            {
                return null;
            }

            // The sweep API needs the parameter on the attachment curve where the profile lies,
            // which here is the curve's start.
            double startParam = startCurve.GetEndParameter(0);
            XYZ anchor = startCurve.GetEndPoint(0);
            // BasisX of the unnormalized derivatives is the first derivative; if it vanishes at
            // that point, the chord from start to end serves as the tangent instead.
            XYZ tangent = startCurve.ComputeDerivatives(startParam, normalized: false).BasisX;
            if (tangent == null || tangent.GetLength() <= 1e-9)
            {
                tangent = startCurve.GetEndPoint(1) - startCurve.GetEndPoint(0);
            }

            if (tangent == null || tangent.GetLength() <= 1e-9)
            {
                return null;
            }

            tangent = tangent.Normalize();
            // For a horizontal tangent the cross product with Z lies in plan: travelling along +X
            // it gives -Y, which lies outside a counterclockwise loop. Only a vertical tangent
            // makes it zero.
            XYZ outward = tangent.CrossProduct(XYZ.BasisZ);
            if (outward.GetLength() <= 1e-9)
            {
                return null;
            }

            // OrientationSign is +1 for counterclockwise loops and -1 for clockwise ones, so the
            // profile's U axis flips between outer loops and holes.
            outward = outward.Normalize().Multiply(perimeterLoop.OrientationSign);
            XYZ up = XYZ.BasisZ;
            // Section loops that could not be closed are dropped here, so the sweep receives only
            // valid closed loops.
            List<CurveLoop> profileSectionLoops = BuildSectionProfileLoops(profile, anchor, outward, up, tangent)
                .Where(loop => loop != null)
                .ToList();
            if (profileSectionLoops.Count == 0)
            {
                return null;
            }

            // Curve index 0 and startParam tell the sweep that the profile lies at the start of
            // the first path curve.
            return GeometryCreationUtilities.CreateSweptGeometry(
                pathLoop,
                0,
                startParam,
                profileSectionLoops,
                new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
        }

        /// <summary>
        /// Moves a loop vertically so that its first curve starts at the target elevation, using
        /// that single point's Z as the loop's height. The source loop is returned unchanged when
        /// no target is given, when it is empty, or when it is already within 1e-9 ft of the
        /// target.
        /// </summary>
        private static CurveLoop CreateSweepPathAtElevation(CurveLoop source, double? targetElevation)
        {
            if (!targetElevation.HasValue)
            {
                return source;
            }

            Curve firstCurve = source.FirstOrDefault();
            if (firstCurve == null)
            {
                return source;
            }

            double currentElevation = firstCurve.GetEndPoint(0).Z;
            double delta = targetElevation.Value - currentElevation;
            if (Math.Abs(delta) <= 1e-9)
            {
                return source;
            }

            Transform transform = Transform.CreateTranslation(new XYZ(0, 0, delta));
            return CurveLoop.CreateViaTransform(source, transform);
        }

        /// <summary>
        /// Builds one loft per profile loop between two neighbouring sections, unions the solid
        /// lofts and subtracts the hole lofts. Section loops are paired with profile loops by
        /// index, which holds because BuildSectionProfileLoops keeps order and inserts null for
        /// failed loops. Returns null when no solid loft survives.
        /// </summary>
        private static Solid BuildLoftedSegmentSolid(ProfileData profile, SectionProfileData startSection, SectionProfileData endSection)
        {
            var positiveSolids = new List<Solid>();
            var negativeSolids = new List<Solid>();
            for (int i = 0; i < profile.Loops.Count; i++)
            {
                CurveLoop startLoop = startSection.Loops[i];
                CurveLoop endLoop = endSection.Loops[i];
                if (startLoop == null || endLoop == null)
                {
                    continue;
                }

                // Each loft joins exactly two loops, the same profile loop placed at the start and
                // end vertices of the chord.
                Solid loftSolid = GeometryCreationUtilities.CreateLoftGeometry(
                    new List<CurveLoop> { startLoop, endLoop },
                    new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
                if (loftSolid == null || loftSolid.Volume <= 1e-9)
                {
                    continue;
                }

                // Hole loops are lofted like any other loop and removed afterwards by a Boolean
                // difference, rather than passed to the loft as inner loops.
                if (profile.Loops[i].IsHole)
                {
                    negativeSolids.Add(loftSolid);
                }
                else
                {
                    positiveSolids.Add(loftSolid);
                }
            }

            // Without a positive solid there is nothing to cut holes from, so the segment is
            // dropped.
            Solid result = UnionSolids(positiveSolids);
            if (result == null)
            {
                return null;
            }

            // A difference that throws or empties the solid is ignored, and the segment keeps its
            // uncut shape.
            foreach (Solid voidSolid in negativeSolids)
            {
                try
                {
                    Solid cut = BooleanOperationsUtils.ExecuteBooleanOperation(result, voidSolid, BooleanOperationsType.Difference);
                    if (cut != null && cut.Volume > 1e-9)
                    {
                        result = cut;
                    }
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("SlabEdge.BuildLoftedSegmentSolid.Difference", ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Folds the list into one solid by successive Boolean unions starting from the first item.
        /// A union that throws or has no volume is skipped, so that piece is left out of the result
        /// rather than stopping the fold. Returns null for a null or empty list.
        /// </summary>
        private static Solid UnionSolids(IReadOnlyList<Solid> solids)
        {
            if (solids == null || solids.Count == 0)
            {
                return null;
            }

            Solid result = solids[0];
            for (int i = 1; i < solids.Count; i++)
            {
                try
                {
                    Solid union = BooleanOperationsUtils.ExecuteBooleanOperation(result, solids[i], BooleanOperationsType.Union);
                    if (union != null && union.Volume > 1e-9)
                    {
                        result = union;
                    }
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("SlabEdge.UnionSolids", ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates one oriented cross-section per path vertex, in the same order as the path. The
        /// section normal is the bisector of the incoming and outgoing chord directions, so two
        /// neighbouring lofts meet on a shared plane at each corner. Each section is moved to the
        /// target elevation when one is given.
        /// </summary>
        private static List<SectionProfileData> BuildSectionProfiles(IReadOnlyList<XYZ> path, double orientationSign, ProfileData profile, double? targetElevation)
        {
            var sections = new List<SectionProfileData>(path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                // Indices wrap around, so the first vertex uses the last as its predecessor and
                // the last uses the first as its successor.
                XYZ prev = path[(i - 1 + path.Count) % path.Count];
                XYZ current = path[i];
                XYZ next = path[(i + 1) % path.Count];

                // A chord shorter than 2 mm has no reliable direction, so the other chord's
                // direction is used in its place.
                XYZ incoming = (current - prev).GetLength() > EdgeToleranceFeet ? (current - prev).Normalize() : (next - current).Normalize();
                XYZ outgoing = (next - current).GetLength() > EdgeToleranceFeet ? (next - current).Normalize() : incoming;
                // Worked example: incoming (1,0,0) and outgoing (0,1,0) sum to (1,1,0), which
                // normalises to about (0.707,0.707,0), the 45 degree bisector of a right-angle
                // corner.
                XYZ tangent = incoming + outgoing;
                // Opposite chord directions, as at a hairpin, sum to zero; the outgoing direction
                // is used instead.
                if (tangent.GetLength() <= 1e-9)
                {
                    tangent = outgoing.GetLength() > 1e-9 ? outgoing : incoming;
                }
                tangent = tangent.Normalize();

                // A vertical tangent would give a zero cross product; the incoming chord is tried
                // as a fallback.
                XYZ outward = tangent.CrossProduct(XYZ.BasisZ);
                if (outward.GetLength() <= 1e-9)
                {
                    outward = incoming.CrossProduct(XYZ.BasisZ);
                }
                outward = outward.Normalize().Multiply(orientationSign);
                // Only Z changes; X and Y stay on the plan path.
                XYZ origin = targetElevation.HasValue
                    ? new XYZ(current.X, current.Y, targetElevation.Value)
                    : current;
                XYZ up = XYZ.BasisZ;

                sections.Add(new SectionProfileData
                {
                    Origin = origin,
                    Tangent = tangent,
                    Loops = BuildSectionProfileLoops(profile, origin, outward, up, tangent)
                });
            }

            return sections;
        }

        /// <summary>
        /// Places every profile loop at one section and returns the results in profile order,
        /// keeping null entries so that indices stay aligned with profile.Loops.
        /// </summary>
        private static List<CurveLoop> BuildSectionProfileLoops(ProfileData profile, XYZ anchor, XYZ outward, XYZ up, XYZ tangent)
        {
            var loops = new List<CurveLoop>(profile.Loops.Count);
            foreach (ProfileLoopData sourceLoop in profile.Loops)
            {
                CurveLoop sectionLoop = BuildSingleSectionLoop(sourceLoop, anchor, outward, up, tangent);
                loops.Add(sectionLoop);
            }

            return loops;
        }

        /// <summary>
        /// Maps a 2D profile loop into 3D at a section and closes it with straight lines. Returns
        /// null for loops with fewer than three points or when the lines do not close.
        /// </summary>
        private static CurveLoop BuildSingleSectionLoop(ProfileLoopData sourceLoop, XYZ anchor, XYZ outward, XYZ up, XYZ tangent)
        {
            if (sourceLoop.Points.Count < 3)
            {
                return null;
            }

            var loop = new CurveLoop();
            var world = new List<XYZ>(sourceLoop.Points.Count);
            foreach (UV rel in sourceLoop.Points)
            {
                // Profile U runs along the outward direction and V runs up. Example: a point at
                // U=0.1, V=0.2 ends up 0.1 ft outward and 0.2 ft above the anchor.
                XYZ point = anchor + outward.Multiply(rel.U) + up.Multiply(rel.V);
                world.Add(point);
            }

            for (int i = 0; i < world.Count; i++)
            {
                XYZ a = world[i];
                XYZ b = world[(i + 1) % world.Count];
                // Edges of 2 mm or less are skipped, which removes repeated points left over from
                // tessellation.
                if (a.DistanceTo(b) <= EdgeToleranceFeet) continue;
                loop.Append(Line.CreateBound(a, b));
            }

            // An open result means the lines did not join back to the start, so the section is
            // rejected.
            if (loop.IsOpen())
            {
                return null;
            }

            // Solid loops are made counterclockwise and holes clockwise as seen along the tangent,
            // so all sections of a loop share one winding and the lofts do not twist.
            bool desiredCcw = !sourceLoop.IsHole;
            bool actualCcw = loop.IsCounterclockwise(tangent);
            return actualCcw == desiredCcw ? loop : Reverse(loop);
        }

        /// <summary>
        /// Flattens a loop's curves into one vertex list: lines contribute their endpoints and
        /// other curves their tessellation or arc chords. A point is appended only when it is more
        /// than 2 mm from the previous vertex. A final vertex within 2 mm of the first is removed,
        /// because the loft loop closes through the modulo in BuildSweepSolids.
        /// </summary>
        private static List<XYZ> BuildLoopPathVertices(IReadOnlyList<Curve> curves, int arcApproxSegmentCount)
        {
            var vertices = new List<XYZ>();
            foreach (Curve curve in curves)
            {
                foreach ((XYZ p0, XYZ p1) in ApproximateCurveSegments(curve, arcApproxSegmentCount))
                {
                    // Seeds the list with the first point so the distance checks below always have
                    // a previous vertex.
                    if (vertices.Count == 0)
                    {
                        vertices.Add(p0);
                    }
                    if (vertices[vertices.Count - 1].DistanceTo(p0) > EdgeToleranceFeet)
                    {
                        vertices.Add(p0);
                    }
                    if (vertices[vertices.Count - 1].DistanceTo(p1) > EdgeToleranceFeet)
                    {
                        vertices.Add(p1);
                    }
                }
            }

            if (vertices.Count > 1 && vertices[0].DistanceTo(vertices[vertices.Count - 1]) <= EdgeToleranceFeet)
            {
                vertices.RemoveAt(vertices.Count - 1);
            }

            return vertices;
        }

        /// <summary>
        /// Splits one curve into straight chords. Lines give a single chord. Other curves use their
        /// tessellation. Arcs with more points than requested are thinned to about the requested
        /// count. Example: 33 tessellated points with a count of 8 gives step ceil(32/8) = 4 and
        /// chords 0-4, 4-8 … 28-32, which is 8 chords.
        /// </summary>
        private static IEnumerable<(XYZ P0, XYZ P1)> ApproximateCurveSegments(Curve curve, int arcApproxSegmentCount)
        {
            if (curve == null)
            {
                yield break;
            }

            if (curve is Line line)
            {
                yield return (line.GetEndPoint(0), line.GetEndPoint(1));
                yield break;
            }

            IList<XYZ> pts = curve.Tessellate();
            if (pts == null || pts.Count < 2)
            {
                yield break;
            }

            int step = 1;
            // Only arcs are thinned; splines and other curves keep every tessellated point.
            if (curve is Arc && pts.Count > arcApproxSegmentCount + 1)
            {
                step = Math.Max(1, (int)Math.Ceiling((pts.Count - 1) / (double)arcApproxSegmentCount));
            }

            // The Math.Min call makes the last chord end at the curve's final point when the step
            // does not divide evenly. Example: 30 points with step 4 ends with the chord 28-29.
            for (int i = 0; i < pts.Count - 1; i += step)
            {
                int next = Math.Min(pts.Count - 1, i + step);
                yield return (pts[i], pts[next]);
            }
        }

        /// <summary>
        /// Opens the profile family's document, gathers every bound curve element in it, and builds
        /// the profile from those curves. The family document is closed without saving in every
        /// case, including failures. Any exception is logged and turned into a failure reason.
        /// </summary>
        private static bool TryBuildLoadedProfile(
            Document hostDoc,
            SlabEdgeRequest request,
            FamilySymbol symbol,
            SlabEdgeProfileAnchor anchor,
            out ProfileData data,
            out string reason)
        {
            data = null;
            reason = null;
            if (symbol?.Family == null)
            {
                reason = "Loaded Profile khong co family hop le.";
                return false;
            }

            Document familyDoc = null;
            try
            {
                familyDoc = hostDoc.EditFamily(symbol.Family);
                // Every CurveElement in the family counts, whatever its kind; clones keep the
                // geometry usable after the family document closes.
                var curves = new FilteredElementCollector(familyDoc)
                    .OfClass(typeof(CurveElement))
                    .Cast<CurveElement>()
                    .Select(x => x.GeometryCurve?.Clone())
                    .Where(x => x != null && x.IsBound)
                    .ToList();

                // Three curves is the least that TryBuildClosedCurveLoops accepts, so fewer fails
                // early with a message specific to the family.
                if (curves.Count < 3)
                {
                    reason = "Loaded Profile family khong co du curve de tao loop profile.";
                    return false;
                }

                return TryBuildProfileFromCurves(request, curves, anchor, out data, out reason);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("SlabEdge.TryBuildLoadedProfile", ex);
                reason = "Khong mo/phan tich duoc loaded profile family: " + symbol.FamilyName + ".";
                return false;
            }
            finally
            {
                // A failure while closing is swallowed so it cannot hide the result or reason
                // already set.
                try
                {
                    familyDoc?.Close(false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Collects bound curves from the picked ids, keeping only detail curves, and builds the
        /// profile from them. Ids of other element types are skipped, and at least three usable
        /// curves must remain.
        /// </summary>
        private static bool TryBuildDetailProfile(
            Document doc,
            SlabEdgeRequest request,
            IReadOnlyList<ElementId> detailCurveIds,
            SlabEdgeProfileAnchor anchor,
            out ProfileData data,
            out string reason)
        {
            var curves = (detailCurveIds ?? Array.Empty<ElementId>())
                .Select(id => doc.GetElement(id) as DetailCurve)
                .Where(dc => dc != null)
                .Select(dc => dc.GeometryCurve?.Clone())
                .Where(c => c != null && c.IsBound)
                .ToList();
            if (curves.Count < 3)
            {
                data = null;
                reason = "Can pick it nhat 3 detail curves de tao profile khep kin.";
                return false;
            }

            return TryBuildProfileFromCurves(request, curves, anchor, out data, out reason);
        }

        /// <summary>
        /// Turns loose curves into normalized 2D profile loops. It chains them into closed loops
        /// and takes the plane of the first loop. Every loop must lie on that plane within 2 mm.
        /// Points are projected onto the plane's X/Y axes, the anchor is found from the bounding
        /// box, and the result is rotated, offset and classified.
        /// </summary>
        private static bool TryBuildProfileFromCurves(
            SlabEdgeRequest request,
            IReadOnlyList<Curve> curves,
            SlabEdgeProfileAnchor anchor,
            out ProfileData data,
            out string reason)
        {
            data = null;
            if (!TryBuildClosedCurveLoops(curves, out List<CurveLoop> loops, out reason))
            {
                return false;
            }

            Plane plane;
            try
            {
                // GetPlane throws for a non-planar loop; that is reported the same way as a null
                // plane.
                plane = loops[0].GetPlane();
            }
            catch
            {
                plane = null;
            }

            if (plane == null)
            {
                reason = "Profile phai nam tren 1 mat phang duy nhat.";
                return false;
            }

            XYZ axisU = plane.XVec?.Normalize();
            XYZ axisV = plane.YVec?.Normalize();
            if (axisU == null || axisV == null || axisU.GetLength() <= 1e-9 || axisV.GetLength() <= 1e-9)
            {
                reason = "Khong xac dinh duoc he truc profile.";
                return false;
            }

            // Each loop becomes a list of UV points in feet, measured from the plane origin along
            // its X and Y axes.
            var localLoops = new List<List<UV>>();
            foreach (CurveLoop loop in loops)
            {
                if (!IsLoopOnPlane(loop, plane))
                {
                    reason = "Tat ca profile loops phai nam tren cung 1 mat phang.";
                    return false;
                }

                List<UV> tess = TessellateProfile(loop, plane.Origin, axisU, axisV);
                if (tess.Count < 3)
                {
                    reason = "Profile khong hop le sau khi tessellate.";
                    return false;
                }

                localLoops.Add(tess);
            }

            // The bounding box spans all loops, so anchors refer to the whole profile rather than
            // to one loop.
            double minU = localLoops.SelectMany(x => x).Min(p => p.U);
            double maxU = localLoops.SelectMany(x => x).Max(p => p.U);
            double minV = localLoops.SelectMany(x => x).Min(p => p.V);
            double maxV = localLoops.SelectMany(x => x).Max(p => p.V);
            UV anchorPoint = ResolveAnchorPoint(minU, maxU, minV, maxV, anchor);
            List<ProfileLoopData> normalized = NormalizeProfileLoops(request, localLoops, anchorPoint);
            if (normalized.Count == 0)
            {
                reason = "Khong tao duoc profile loops hop le.";
                return false;
            }

            // Width and height come from the bounding box before rotation and offsets, so a
            // rotated profile still reports its drawn size.
            data = new ProfileData
            {
                Loops = normalized,
                WidthFeet = maxU - minU,
                HeightFeet = maxV - minV,
                AnchorLabel = anchor.ToString()
            };
            return true;
        }

        /// <summary>
        /// Moves every point so the anchor becomes (0,0), rotates it by the requested angle in
        /// degrees, and adds the offsets. The loops are then sorted by area and each is classified
        /// as solid or hole. Solid loops end counterclockwise with positive area and holes
        /// clockwise with negative area.
        /// </summary>
        private static List<ProfileLoopData> NormalizeProfileLoops(SlabEdgeRequest request, IReadOnlyList<List<UV>> loops, UV anchorPoint)
        {
            double angle = request.ProfileRotationAngle * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double offsetU = DCQUnitUtils.MmToFeet(request.ProfileHorizontalOffsetMm);
            double offsetV = DCQUnitUtils.MmToFeet(request.ProfileVerticalOffsetMm);

            var built = loops.Select(points =>
            {
                var shifted = points
                    .Select(p =>
                    {
                        double du = p.U - anchorPoint.U;
                        double dv = p.V - anchorPoint.V;
                        // Standard 2D rotation about the anchor. Example: with 90 degrees, du=1
                        // and dv=0 become (0,1) before the offsets are added. The offsets are
                        // added after rotating, so they always move along the section's outward
                        // and up axes.
                        return new UV(
                            du * cos - dv * sin + offsetU,
                            du * sin + dv * cos + offsetV);
                    })
                    .ToList();

                return new ProfileLoopData
                {
                    Points = shifted,
                    SignedArea = ComputeSignedArea(shifted)
                };
            })
            .OrderByDescending(x => Math.Abs(x.SignedArea))
            .ToList();

            // A loop is a hole when its first point lies inside an odd number of strictly larger
            // loops; an island inside a hole is inside two and counts as solid again.
            for (int i = 0; i < built.Count; i++)
            {
                UV testPoint = built[i].Points[0];
                int containment = 0;
                for (int j = 0; j < built.Count; j++)
                {
                    // Only loops with a larger absolute area can contain this one; equal areas,
                    // within 1e-9, are not tested.
                    if (i == j || Math.Abs(built[j].SignedArea) <= Math.Abs(built[i].SignedArea) + 1e-9)
                    {
                        continue;
                    }

                    if (IsPointInPolygon(built[j].Points, testPoint))
                    {
                        containment++;
                    }
                }

                built[i].IsHole = (containment % 2) == 1;
                bool expectedCcw = !built[i].IsHole;
                bool isCcw = built[i].SignedArea >= 0;
                // Reversing the point list flips the winding, so the stored area changes sign with
                // it to keep the two consistent.
                if (isCcw != expectedCcw)
                {
                    built[i].Points.Reverse();
                    built[i].SignedArea = -built[i].SignedArea;
                }
            }

            return built;
        }

        /// <summary>
        /// Returns the bounding-box point that becomes the profile's origin, the point that sits on
        /// the sweep path. Example: U from 0 to 0.5 and V from -0.2 to 0.3 with TopRight gives
        /// (0.5, 0.3).
        /// </summary>
        internal static UV ResolveAnchorPoint(double minU, double maxU, double minV, double maxV, SlabEdgeProfileAnchor anchor)
        {
            double midU = (minU + maxU) * 0.5;
            double midV = (minV + maxV) * 0.5;

            switch (anchor)
            {
                case SlabEdgeProfileAnchor.TopLeft:
                    return new UV(minU, maxV);
                case SlabEdgeProfileAnchor.TopMiddle:
                    return new UV(midU, maxV);
                case SlabEdgeProfileAnchor.TopRight:
                    return new UV(maxU, maxV);
                case SlabEdgeProfileAnchor.MiddleLeft:
                    return new UV(minU, midV);
                case SlabEdgeProfileAnchor.Center:
                    return new UV(midU, midV);
                case SlabEdgeProfileAnchor.MiddleRight:
                    return new UV(maxU, midV);
                case SlabEdgeProfileAnchor.BottomMiddle:
                    return new UV(midU, minV);
                case SlabEdgeProfileAnchor.BottomRight:
                    return new UV(maxU, minV);
                case SlabEdgeProfileAnchor.BottomLeft:
                // BottomLeft and any value not listed fall back to the minimum corner.
                default:
                    return new UV(minU, minV);
            }
        }

        /// <summary>
        /// Converts a loop into UV points on the profile plane, joining the curves' tessellations.
        /// Every curve after the first drops its first point, which repeats the previous curve's
        /// end; this relies on the head-to-tail order produced by TryTakeClosedCurveLoop. A final
        /// point equal to the first is removed.
        /// </summary>
        private static List<UV> TessellateProfile(CurveLoop loop, XYZ origin, XYZ axisU, XYZ axisV)
        {
            var points = new List<UV>();
            foreach (Curve curve in loop)
            {
                IList<XYZ> tess = curve?.Tessellate();
                if (tess == null || tess.Count == 0) continue;
                foreach (XYZ p in points.Count == 0 ? tess : tess.Skip(1))
                {
                    XYZ rel = p - origin;
                    points.Add(new UV(rel.DotProduct(axisU), rel.DotProduct(axisV)));
                }
            }

            if (points.Count > 1)
            {
                UV first = points[0];
                UV last = points[points.Count - 1];
                if (Math.Abs(first.U - last.U) <= 1e-9 && Math.Abs(first.V - last.V) <= 1e-9)
                {
                    points.RemoveAt(points.Count - 1);
                }
            }

            return points;
        }

        /// <summary>
        /// Builds the floor's perimeter in stages: solids, then top-face edges, then edges with
        /// shared ones cancelled, then closed loops, then loops with outer and hole winding fixed.
        /// Each stage that produces nothing returns a specific reason. Each resulting loop records
        /// its curves and +1 or -1 depending on whether it runs counterclockwise.
        /// </summary>
        private static bool TryExtractBoundaryLoops(Floor floor, out PerimeterData data, out string reason)
        {
            data = null;
            reason = null;
            List<Solid> solids = GetSolids(floor);
            if (solids.Count == 0)
            {
                reason = "Khong lay duoc solid cua Floor.";
                return false;
            }

            var topFaceEdges = CollectTopFaceEdges(solids);
            if (topFaceEdges.Count == 0)
            {
                reason = "Floor khong co top planar face hop le.";
                return false;
            }

            // A top face split into pieces shares inner edges that appear twice, and removing them
            // leaves only the true outline.
            List<Curve> boundaryEdges = RemoveDuplicateEdges(topFaceEdges);
            if (boundaryEdges.Count == 0)
            {
                reason = "Khong xac dinh duoc boundary edges cua floor.";
                return false;
            }

            if (!TryBuildClosedCurveLoops(boundaryEdges, out List<CurveLoop> orderedLoops, out reason))
            {
                return false;
            }

            // Loops with fewer than three plan points are dropped here, so the count can go down.
            List<CurveLoop> oriented = NormalizeHorizontalLoops(orderedLoops);
            if (oriented.Count == 0)
            {
                reason = "Khong tao duoc boundary loops hop le.";
                return false;
            }

            // OrientationSign comes from the already normalized winding: +1 for outer loops, -1
            // for holes.
            data = new PerimeterData
            {
                Loops = oriented.Select(loop => new PerimeterLoopData
                {
                    CurveLoop = loop,
                    Curves = loop.Select(c => c.Clone()).ToList(),
                    OrientationSign = ComputeCurveLoopArea(loop) >= 0 ? 1.0 : -1.0
                }).ToList()
            };
            return true;
        }

        /// <summary>
        /// Returns cloned bound edges of every planar face whose normal points mostly up, including
        /// all edge loops of each face, so opening edges are included too.
        /// </summary>
        private static List<Curve> CollectTopFaceEdges(List<Solid> solids)
        {
            var curves = new List<Curve>();
            var topFaces = solids
                .SelectMany(s => s.Faces.Cast<Face>())
                .OfType<PlanarFace>()
                .Where(f => f.FaceNormal.Z >= HorizontalFaceTolerance);

            foreach (PlanarFace face in topFaces)
            {
                foreach (EdgeArray edgeLoop in face.EdgeLoops)
                {
                    foreach (Edge edge in edgeLoop)
                    {
                        Curve curve = edge?.AsCurve();
                        if (curve is null || !curve.IsBound) continue;
                        curves.Add(curve.Clone());
                    }
                }
            }

            return curves;
        }

        /// <summary>
        /// Keeps one copy of each edge whose signature occurs an odd number of times. Example: an
        /// edge shared by two top faces appears twice and is removed, a boundary edge appears once
        /// and is kept, and a triple occurrence keeps one copy.
        /// </summary>
        private static List<Curve> RemoveDuplicateEdges(IReadOnlyList<Curve> curves)
        {
            return curves
                .GroupBy(GetCurveSignature)
                .Where(g => (g.Count() % 2) == 1)
                .Select(g => g.First().Clone())
                .ToList();
        }

        /// <summary>
        /// Describes a curve by its tessellated points snapped to the 1 mm grid. The same edge
        /// traversed in either direction gets the same text because the ordinally smaller of the
        /// forward and reversed strings is returned.
        /// </summary>
        private static string GetCurveSignature(Curve curve)
        {
            IList<XYZ> tess = curve?.Tessellate();
            if (tess is null || tess.Count == 0)
            {
                return string.Empty;
            }

            string forward = string.Join("|", tess.Select(ToSignaturePoint));
            string reverse = string.Join("|", tess.Reverse().Select(ToSignaturePoint));
            return string.CompareOrdinal(forward, reverse) <= 0 ? forward : reverse;
        }

        /// <summary>
        /// Formats one point as three grid integers with the invariant culture, so the signature
        /// does not depend on the machine's locale.
        /// </summary>
        private static string ToSignaturePoint(XYZ point)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{RoundForSignature(point.X)},{RoundForSignature(point.Y)},{RoundForSignature(point.Z)}");
        }

        /// <summary>
        /// Divides by the 1 mm grid size and rounds. Example: 1 ft is 304.8 mm and becomes 305.
        /// </summary>
        private static long RoundForSignature(double value)
        {
            return (long)Math.Round(value / SignatureToleranceFeet, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Partitions the curves into closed loops by repeated greedy chaining. The whole call
        /// fails if fewer than three bound curves remain, if any leftover curve cannot be closed
        /// into a loop, or if CurveLoop.Create throws. Inputs are cloned, so callers' curves are
        /// never reordered or reversed.
        /// </summary>
        internal static bool TryBuildClosedCurveLoops(IReadOnlyList<Curve> curves, out List<CurveLoop> loops, out string reason)
        {
            loops = new List<CurveLoop>();
            reason = null;
            List<Curve> remaining = (curves ?? new List<Curve>()).Where(c => c != null && c.IsBound).Select(c => c.Clone()).ToList();
            if (remaining.Count < 3)
            {
                reason = "Khong du curve de tao boundary/profile loops.";
                return false;
            }

            // Each pass removes at least the seed curve, so the loop ends; one unclosable chain
            // stops the whole call.
            while (remaining.Count > 0)
            {
                if (!TryTakeClosedCurveLoop(remaining, out List<Curve> ordered))
                {
                    reason = "Co curve khong the noi thanh closed loop lien tuc.";
                    return false;
                }

                try
                {
                    loops.Add(CurveLoop.Create(ordered));
                }
                catch
                {
                    reason = "Khong tao duoc CurveLoop tu tap curve hien tai.";
                    return false;
                }
            }

            return loops.Count > 0;
        }

        /// <summary>
        /// Starts from the first remaining curve and keeps appending the first remaining curve with
        /// an endpoint within 2 mm of the chain's open end, reversing it when its end is the one
        /// that touches. Curves are removed from the shared list as they are used. Success requires
        /// returning to the start with three or more curves, so a circle made of two arcs is
        /// rejected.
        /// </summary>
        private static bool TryTakeClosedCurveLoop(List<Curve> remaining, out List<Curve> ordered)
        {
            ordered = new List<Curve>();
            if (remaining == null || remaining.Count == 0)
            {
                return false;
            }

            Curve seed = remaining[0];
            remaining.RemoveAt(0);
            ordered.Add(seed);

            XYZ start = seed.GetEndPoint(0);
            XYZ current = seed.GetEndPoint(1);

            while (true)
            {
                // Closure is checked before searching, so the chain stops as soon as its open end
                // reaches the start point.
                if (current.DistanceTo(start) <= EdgeToleranceFeet)
                {
                    return ordered.Count >= 3;
                }

                int nextIndex = -1;
                Curve next = null;
                // The first match wins; at a point where more than two curves meet, list order
                // decides the branch taken.
                for (int i = 0; i < remaining.Count; i++)
                {
                    Curve candidate = remaining[i];
                    XYZ cs = candidate.GetEndPoint(0);
                    XYZ ce = candidate.GetEndPoint(1);
                    if (current.DistanceTo(cs) <= EdgeToleranceFeet)
                    {
                        nextIndex = i;
                        next = candidate;
                        break;
                    }
                    if (current.DistanceTo(ce) <= EdgeToleranceFeet)
                    {
                        nextIndex = i;
                        // The reversed copy is appended so every curve in the chain runs start to
                        // end in the direction of travel.
                        next = candidate.CreateReversed();
                        break;
                    }
                }

                if (nextIndex < 0)
                {
                    return false;
                }

                ordered.Add(next);
                current = next.GetEndPoint(1);
                remaining.RemoveAt(nextIndex);
            }
        }

        /// <summary>
        /// Sorts loops by absolute plan area, largest first, and classifies each with the same
        /// odd/even containment test used for profile loops. Outer loops come out counterclockwise
        /// seen from +Z and holes clockwise. The output is in descending area order, not input
        /// order.
        /// </summary>
        private static List<CurveLoop> NormalizeHorizontalLoops(IReadOnlyList<CurveLoop> loops)
        {
            var data = loops
                .Select(loop => new
                {
                    Loop = loop,
                    Area = ComputeCurveLoopArea(loop),
                    Points = GetLoopPlanPoints(loop)
                })
                .Where(x => x.Points.Count >= 3)
                .OrderByDescending(x => Math.Abs(x.Area))
                .ToList();

            var normalized = new List<CurveLoop>();
            for (int i = 0; i < data.Count; i++)
            {
                int containment = 0;
                UV test = data[i].Points[0];
                for (int j = 0; j < data.Count; j++)
                {
                    // Only larger loops are tested as containers, so a loop is never counted as
                    // inside itself or a smaller loop.
                    if (i == j || Math.Abs(data[j].Area) <= Math.Abs(data[i].Area) + 1e-9) continue;
                    if (IsPointInPolygon(data[j].Points, test))
                    {
                        containment++;
                    }
                }

                bool treatAsOuter = (containment % 2) == 0;
                bool isCounterClockwise = data[i].Loop.IsCounterclockwise(XYZ.BasisZ);
                bool wantCounterClockwise = treatAsOuter;
                normalized.Add(isCounterClockwise == wantCounterClockwise ? data[i].Loop : Reverse(data[i].Loop));
            }

            return normalized;
        }

        /// <summary>
        /// Projects a loop's tessellation onto XY as UV points, using the same joining and
        /// closing-point rules as TessellateProfile.
        /// </summary>
        private static List<UV> GetLoopPlanPoints(CurveLoop loop)
        {
            var points = new List<UV>();
            foreach (Curve curve in loop)
            {
                IList<XYZ> tess = curve?.Tessellate();
                if (tess == null || tess.Count == 0) continue;
                foreach (XYZ p in points.Count == 0 ? tess : tess.Skip(1))
                {
                    points.Add(new UV(p.X, p.Y));
                }
            }

            if (points.Count > 1)
            {
                UV first = points[0];
                UV last = points[points.Count - 1];
                if (Math.Abs(first.U - last.U) <= 1e-9 && Math.Abs(first.V - last.V) <= 1e-9)
                {
                    points.RemoveAt(points.Count - 1);
                }
            }

            return points;
        }

        /// <summary>
        /// True when every tessellated point is within 2 mm of the plane measured along its normal;
        /// curves that fail to tessellate are skipped.
        /// </summary>
        private static bool IsLoopOnPlane(CurveLoop loop, Plane plane)
        {
            foreach (Curve curve in loop)
            {
                IList<XYZ> tess = curve?.Tessellate();
                if (tess == null) continue;
                foreach (XYZ p in tess)
                {
                    if (Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > EdgeToleranceFeet)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Signed plan area of a loop; positive means counterclockwise seen from +Z.
        /// </summary>
        private static double ComputeCurveLoopArea(CurveLoop loop)
        {
            return ComputeSignedArea(GetLoopPlanPoints(loop));
        }

        /// <summary>
        /// Shoelace formula, returning 0 for fewer than three points. Example:
        /// (0,0),(1,0),(1,1),(0,1) gives terms 0+1+1+0 = 2, and half of that is area 1, positive
        /// for this counterclockwise order.
        /// </summary>
        private static double ComputeSignedArea(IReadOnlyList<UV> points)
        {
            if (points == null || points.Count < 3)
            {
                return 0.0;
            }

            double area = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                UV a = points[i];
                UV b = points[(i + 1) % points.Count];
                area += a.U * b.V - b.U * a.V;
            }

            return area * 0.5;
        }

        /// <summary>
        /// Even-odd ray casting: walks each edge with its predecessor and toggles the result for
        /// every edge the horizontal ray from the point toward +U crosses. Fewer than three
        /// vertices count as outside.
        /// </summary>
        private static bool IsPointInPolygon(IReadOnlyList<UV> polygon, UV point)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            bool inside = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++)
            {
                UV pi = polygon[i];
                UV pj = polygon[j];
                bool intersects =
                    ((pi.V > point.V) != (pj.V > point.V)) &&
                    (point.U < (pj.U - pi.U) * (point.V - pi.V) / Math.Max(1e-12, (pj.V - pi.V)) + pi.U);
                if (intersects)
                {
                    inside = !inside;
                }

                j = i;
            }

            return inside;
        }

        /// <summary>
        /// Gathers every solid of the element's geometry at fine detail, including non-visible
        /// objects and solids nested in instances, and keeps only those with volume and at least
        /// one face.
        /// </summary>
        private static List<Solid> GetSolids(Element element)
        {
            var solids = new List<Solid>();
            if (element == null) return solids;
            var options = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = true };
            GeometryElement geom = element.get_Geometry(options);
            if (geom == null) return solids;
            CollectSolids(geom, solids);
            return solids.Where(s => s != null && s.Volume > 1e-9 && s.Faces.Size > 0).ToList();
        }

        /// <summary>
        /// Recursive walk: solids with volume are added, geometry instances are expanded into their
        /// instance geometry, and every other geometry object is ignored.
        /// </summary>
        private static void CollectSolids(GeometryElement geometry, List<Solid> solids)
        {
            foreach (GeometryObject go in geometry)
            {
                switch (go)
                {
                    case Solid solid when solid.Volume > 1e-9:
                        solids.Add(solid);
                        break;
                    case GeometryInstance inst:
                        GeometryElement instGeom = inst.GetInstanceGeometry();
                        if (instGeom is not null) CollectSolids(instGeom, solids);
                        break;
                }
            }
        }

        /// <summary>
        /// Accepts the symbol when either its own category or its family's category is the profile
        /// category.
        /// </summary>
        private static bool IsLoadedProfileSymbol(FamilySymbol symbol)
        {
            return symbol != null &&
                   (symbol.Category?.Id?.Value == (int)LoadedProfileCategory ||
                    symbol.Family?.FamilyCategory?.Id?.Value == (int)LoadedProfileCategory);
        }

        /// <summary>
        /// Finds the first DirectShape whose application id and data id both match, which
        /// identifies the shape generated for one floor and mode.
        /// </summary>
        private static DirectShape FindExistingDirectShape(Document doc, string dataId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(dataId))
            {
                return null;
            }

            return new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .FirstOrDefault(ds => ds.ApplicationId == DirectShapeAppId && ds.ApplicationDataId == dataId);
        }

        /// <summary>
        /// Builds the per-floor data id, for example "Floor-12345-LoadedProfile"; every mode other
        /// than the loaded-profile mode gets the DetailProfile suffix.
        /// </summary>
        private static string GetGeneratedShapeTag(SlabEdgeCreationMode mode, ElementId floorId)
        {
            string suffix = mode == SlabEdgeCreationMode.UseLoadedProfile ? "LoadedProfile" : "DetailProfile";
            return $"Floor-{floorId.Value}-{suffix}";
        }

        /// <summary>
        /// Builds the Comments tag that marks railings created for one floor; it must stay
        /// identical between runs for earlier railings to be found.
        /// </summary>
        private static string GetManagedRailingTag(ElementId floorId)
        {
            return $"{ManagedRailingTagPrefix}.Floor-{floorId.Value}";
        }

        /// <summary>
        /// Deletes every railing whose Comments exactly equal this floor's tag; it must run inside
        /// an open transaction, which CreateRailing provides.
        /// </summary>
        private static void DeleteManagedRailings(Document doc, ElementId floorId)
        {
            string tag = GetManagedRailingTag(floorId);
            List<ElementId> toDelete = new FilteredElementCollector(doc)
                .OfClass(typeof(Railing))
                .Cast<Railing>()
                .Where(r => string.Equals(
                    r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(),
                    tag,
                    StringComparison.Ordinal))
                .Select(r => r.Id)
                .ToList();
            if (toDelete.Count > 0)
            {
                doc.Delete(toDelete);
            }
        }

        /// <summary>
        /// Writes the id to the first candidate parameter that exists, is writable and stores an
        /// ElementId, then stops. Exceptions move on to the next candidate, and an invalid id
        /// writes nothing.
        /// </summary>
        private static void TrySetElementIdParameter(Element element, ElementId value, params BuiltInParameter[] candidates)
        {
            if (element == null || value == null || value == ElementId.InvalidElementId)
            {
                return;
            }

            foreach (BuiltInParameter bip in candidates)
            {
                try
                {
                    Parameter parameter = element.get_Parameter(bip);
                    if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.ElementId)
                    {
                        parameter.Set(value);
                        return;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same first-writable-match rule as above for double parameters; the value is in feet.
        /// </summary>
        private static void TrySetDoubleParameter(Element element, double value, params BuiltInParameter[] candidates)
        {
            if (element == null)
            {
                return;
            }

            foreach (BuiltInParameter bip in candidates)
            {
                try
                {
                    Parameter parameter = element.get_Parameter(bip);
                    if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double)
                    {
                        parameter.Set(value);
                        return;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same first-writable-match rule for string parameters; a null value writes nothing.
        /// </summary>
        private static void TrySetStringParameter(Element element, string value, params BuiltInParameter[] candidates)
        {
            if (element == null || value == null)
            {
                return;
            }

            foreach (BuiltInParameter bip in candidates)
            {
                try
                {
                    Parameter parameter = element.get_Parameter(bip);
                    if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String)
                    {
                        parameter.Set(value);
                        return;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A profile in 2D after normalization. Points are in feet relative to the anchor, with U
        /// along the section's outward direction and V up. Width and height are the unrotated
        /// bounding-box size.
        /// </summary>
        private sealed class ProfileData
        {
            public List<ProfileLoopData> Loops { get; set; } = new List<ProfileLoopData>();
            public double WidthFeet { get; set; }
            public double HeightFeet { get; set; }
            public string AnchorLabel { get; set; } = string.Empty;
        }

        /// <summary>
        /// One profile loop. SignedArea is positive for solid loops and negative for holes once
        /// NormalizeProfileLoops has run.
        /// </summary>
        private sealed class ProfileLoopData
        {
            public List<UV> Points { get; set; } = new List<UV>();
            public double SignedArea { get; set; }
            public bool IsHole { get; set; }
        }

        /// <summary>
        /// A profile placed at one path vertex. Loops are index-aligned with ProfileData.Loops and
        /// may contain nulls.
        /// </summary>
        private sealed class SectionProfileData
        {
            public XYZ Origin { get; set; }
            public XYZ Tangent { get; set; }
            public List<CurveLoop> Loops { get; set; } = new List<CurveLoop>();
        }

        /// <summary>
        /// All oriented boundary loops of one floor, in descending plan-area order.
        /// </summary>
        private sealed class PerimeterData
        {
            public List<PerimeterLoopData> Loops { get; set; } = new List<PerimeterLoopData>();
        }

        /// <summary>
        /// One boundary loop: the CurveLoop used by the exact sweep and railing creation, cloned
        /// curves used for chord approximation, and the winding sign applied to the profile's
        /// outward axis.
        /// </summary>
        private sealed class PerimeterLoopData
        {
            public CurveLoop CurveLoop { get; set; }
            public List<Curve> Curves { get; set; } = new List<Curve>();
            public double OrientationSign { get; set; }
        }

        /// <summary>
        /// Copies every request field and sets a new FloorId; the detail-curve id list is copied
        /// into a new list, so the per-floor requests do not share it.
        /// </summary>
        private static SlabEdgeRequest CloneRequestForFloor(SlabEdgeRequest source, ElementId floorId)
        {
            return new SlabEdgeRequest
            {
                FloorId = floorId,
                LoadedProfileSymbolId = source.LoadedProfileSymbolId,
                RailingTypeId = source.RailingTypeId,
                LevelId = source.LevelId,
                LevelOffsetFeet = source.LevelOffsetFeet,
                DetailProfileCurveIds = source.DetailProfileCurveIds != null
                    ? source.DetailProfileCurveIds.ToList()
                    : new List<ElementId>(),
                Mode = source.Mode,
                ProfileAnchor = source.ProfileAnchor,
                ArcApproxSegmentCount = source.ArcApproxSegmentCount,
                ProfileRotationAngle = source.ProfileRotationAngle,
                ProfileHorizontalOffsetMm = source.ProfileHorizontalOffsetMm,
                ProfileVerticalOffsetMm = source.ProfileVerticalOffsetMm,
                ReplaceExistingGeneratedShape = source.ReplaceExistingGeneratedShape
            };
        }

        /// <summary>
        /// Reverses a loop's direction by reversing each curve and the order of the curves, so the
        /// result stays connected head to tail.
        /// </summary>
        private static CurveLoop Reverse(CurveLoop loop)
        {
            List<Curve> curves = loop.Select(c => c.CreateReversed()).Reverse().ToList();
            var reversed = new CurveLoop();
            foreach (Curve c in curves) reversed.Append(c);
            return reversed;
        }
    }
}

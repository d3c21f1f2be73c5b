/*
 * Builds a sloped footprint roof as a canopy over each wall-hosted opening in a Revit document,
 * working through the given opening ids in batches of 50. For each opening it finds a level and an
 * elevation, moves the insertion point onto the wall face, and draws a rectangle from the opening
 * width plus extension and the projection. It then creates the roof, makes one edge define the
 * slope, and writes a comment tag that ties the roof to the opening. Roofs tagged earlier for the
 * same opening are deleted only after the new roofs and any fascia or gutter exist. Counts, error
 * messages and elapsed time are gathered into one result.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FenbeVel;

/// <summary>
/// Carries the user's choices into Execute; lengths named in feet go straight into Revit geometry,
/// while the profile offsets stay in millimetres and are only passed on to the fascia request.
/// </summary>
public class DoorCanopyRequest
{
    public ElementId RoofTypeId { get; set; }
    public ElementId FasciaTypeId { get; set; }
    public ElementId GutterTypeId { get; set; }
    public ElementId LevelId { get; set; }
    public double LevelOffsetFeet { get; set; }
    public double WidthExtensionFeet { get; set; }
    public double ProjectionFeet { get; set; }
    public double SlopeDegrees { get; set; }
    public double HeightAboveOpeningFeet { get; set; }
    public bool FlipOrientation { get; set; }
    public bool UseLevelOffset { get; set; }
    public bool FasciaIncludesLowerEaves { get; set; }
    public bool FlipGutterEdge { get; set; }
    public bool RestartFasciaPerEdge { get; set; }
    public double ProfileRotationAngle { get; set; }
    public double ProfileHorizontalOffsetMm { get; set; }
    public double ProfileVerticalOffsetMm { get; set; }
    public DoorCanopySlopeDirection SlopeDirection { get; set; }
}

public static class DoorCanopyEngine
{
    /// <summary>
    /// Each new canopy's comment is this prefix followed by the opening's id value, and lookup
    /// matches that whole string exactly, so changing the prefix leaves existing canopies unmatched
    /// unless the old prefix is also searched.
    /// </summary>
    private const string CanopyTagPrefix = "FenbeVel.32.RoofFascia.Canopy.Opening-";
    /// <summary>
    /// Only read when searching for roofs to replace; no new roof is tagged with it.
    /// </summary>
    private const string LegacyCanopyTagPrefix = "FenbeVel.35.DoorCanopy.Opening-";

    /// <summary>
    /// Counters on the result are updated inside the batch callback, so SuccessCount plus
    /// ErrorCount can be lower than OpeningCount when openings are skipped by an early return
    /// false.
    /// </summary>
    public static DoorCanopyResult Execute(
        Document doc,
        IList<ElementId> openingIds,
        DoorCanopyRequest request)
    {
        var sw = Stopwatch.StartNew();
        var result = new DoorCanopyResult { OpeningCount = openingIds.Count };
        var createdRoofIds = new List<ElementId>();
        var oldRoofIdsToDelete = new List<ElementId>();

        AQBatchTransactionUtils.RunInBatches(
            doc,
            openingIds.ToList(),
            "FenbeVel: Create Door Canopy",
            "Create Canopy",
            50,
            id =>
            {
                try
                {
                    if (doc.GetElement(id) is not FamilyInstance opening)
                        return false;

                    // Earlier canopies are looked up here but queued for deletion only after the
                    // new roof succeeds, so an opening that fails keeps its old canopy.
                    var oldRoofIds = FindExistingCanopyIdsForOpening(doc, id);
                    if (opening.Host is not Wall wall)
                        return false;

                    Level level = null;
                    double levelElevation = 0;
                    // With UseLevelOffset and a resolvable level, the canopy height is the level
                    // elevation plus LevelOffsetFeet; otherwise the code below falls back to a
                    // height measured from the opening itself.
                    if (request.UseLevelOffset)
                    {
                        level = doc.GetElement(request.LevelId) as Level;
                        if (level != null)
                            levelElevation = level.Elevation + request.LevelOffsetFeet;
                    }

                    if (level == null)
                    {
                        // Falls back to the wall's level when the opening has none. Example: a
                        // bounding box top at 7.0 ft and HeightAboveOpeningFeet 0.164 give
                        // levelElevation 7.164.
                        var fallbackLevelId = opening.LevelId;
                        if (fallbackLevelId == ElementId.InvalidElementId)
                            fallbackLevelId = wall.LevelId;

                        level = doc.GetElement(fallbackLevelId) as Level;
                        var bb = opening.get_BoundingBox(null);
                        if (bb != null)
                            levelElevation = bb.Max.Z + request.HeightAboveOpeningFeet;
                        else
                            levelElevation = (level?.Elevation ?? 0) + request.HeightAboveOpeningFeet;
                    }

                    if (level == null)
                        return false;

                    // The footprint is drawn at the level's own Z and lifted by this difference
                    // through the roof's level offset. Example: level at 10.0 ft and
                    // levelElevation 17.164 give an offset of 7.164.
                    var profileElevation = levelElevation - level.Elevation;
                    var levelZ = level.Elevation;

                    // When the opening has no location point, the bounding box minimum corner
                    // stands in as the reference point.
                    var center = (opening.Location as LocationPoint)?.Point
                        ?? opening.get_BoundingBox(null)?.Min;
                    if (center == null)
                        return false;

                    var facing = opening.FacingOrientation.Normalize();
                    // Only the facing is reversed; the hand direction stays as is, so the
                    // rectangle's width edge keeps its direction.
                    if (request.FlipOrientation)
                        facing = facing.Negate();
                    var hand = opening.HandOrientation.Normalize();

                    // Use a surface point, not the opening elevation location, so the
                    // fascia edge starts on the wall - not suspended in the void.
                    center = GetWallSurfacePoint(wall, center, facing);

                    // Width parameters may be on the family symbol rather than the
                    // instance, so check both before falling back to geometry.
                    var widthParam = opening.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH)
                        ?? opening.get_Parameter(BuiltInParameter.DOOR_WIDTH)
                        ?? opening.LookupParameter("Width");

                    // Without a width parameter, the width comes from the bounding box diagonal
                    // projected onto the hand direction.
                    double openingWidth = 0;
                    if (widthParam != null)
                    {
                        openingWidth = widthParam.AsDouble();
                    }
                    else
                    {
                        var bb2 = opening.get_BoundingBox(null);
                        if (bb2 != null)
                        {
                            // A vertical hand direction would project onto height, so the X axis
                            // is used in that case.
                            var handyAxis = hand.IsAlmostEqualTo(XYZ.BasisZ) ? XYZ.BasisX : hand;
                            openingWidth = (bb2.Max - bb2.Min).DotProduct(handyAxis);
                        }
                    }

                    // Math.Abs covers a negative projection from the bounding box. Example: width
                    // 3.0 ft and extension 0.328 ft give a half width of 1.828 ft.
                    var halfWidth = Math.Abs(openingWidth) / 2.0 + request.WidthExtensionFeet;
                    var projection = request.ProjectionFeet;

                    // a and b lie on the wall face on either side of the centre, while c and d are
                    // pushed out by the projection, so a→b→c→d forms a closed loop with l1 on the
                    // wall and l3 on the outer edge.
                    var a = center - hand * halfWidth;
                    var b = center + hand * halfWidth;
                    var c = b + facing * projection;
                    var d = a + facing * projection;

                    // All four corners are flattened to the level's elevation, so the footprint
                    // lies in the level's plane whatever Z the wall surface point had.
                    a = new XYZ(a.X, a.Y, levelZ);
                    b = new XYZ(b.X, b.Y, levelZ);
                    c = new XYZ(c.X, c.Y, levelZ);
                    d = new XYZ(d.X, d.Y, levelZ);

                    var profile = new CurveArray();
                    var l1 = Line.CreateBound(a, b);
                    var l2 = Line.CreateBound(b, c);
                    var l3 = Line.CreateBound(c, d);
                    var l4 = Line.CreateBound(d, a);
                    profile.Append(l1);
                    profile.Append(l2);
                    profile.Append(l3);
                    profile.Append(l4);


                    var roofType = doc.GetElement(request.RoofTypeId) as RoofType;
                    var curves = new ModelCurveArray();
                    // The model curves returned here are the footprint edges used below to pick
                    // the slope edge.
                    var roof = doc.Create.NewFootPrintRoof(profile, level, roofType, out curves);

                    // The offset is applied only if the parameter exists and is writable;
                    // otherwise the roof stays at the level's elevation.
                    var offsetParam = roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
                    if (offsetParam != null && !offsetParam.IsReadOnly)
                        offsetParam.Set(profileElevation);

                    var slopeAngleRad = request.SlopeDegrees * Math.PI / 180.0;
                    // TowardWall picks the wall-side edge l1 and any other value picks the outer
                    // edge l3.
                    var slopeEdgeTemplate = request.SlopeDirection == DoorCanopySlopeDirection.TowardWall ? l1 : l3;
                    // The returned model curves are matched by geometry rather than by position in
                    // the array, because the created curves need not keep the input order or
                    // direction.
                    var slopeEdgeCurve = FindBestMatchingFootprintEdge(curves, slopeEdgeTemplate);
                    if (slopeEdgeCurve == null)
                        throw new InvalidOperationException("Could not identify the canopy slope edge.");

                    // Exactly one edge defines the slope and every other edge has slope turned
                    // off, giving a single-slope canopy.
                    foreach (ModelCurve mc in curves)
                    {
                        var isSlopeDefining = mc.Id == slopeEdgeCurve.Id;
                        roof.set_DefinesSlope(mc, isSlopeDefining);
                        if (isSlopeDefining)
                            roof.set_SlopeAngle(mc, slopeAngleRad);
                    }

                    doc.Regenerate();

                    roof.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                        .Set($"{CanopyTagPrefix}{id.Value}");

                    createdRoofIds.Add(roof.Id);
                    oldRoofIdsToDelete.AddRange(oldRoofIds);
                    result.SuccessCount++;
                    return true;
                }
                catch (Exception ex)
                {
                    // Every failure is counted, but only the first 50 messages are kept.
                    result.ErrorCount++;
                    if (result.Errors.Count < 50)
                        result.Errors.Add(ex.Message);
                    return false;
                }
            },
            new DCQDeleteWarningSuppressor());

        // The fascia pass runs once for all new roofs, and only when at least one roof was made
        // and a fascia or gutter type is set.
        if (createdRoofIds.Count > 0 && (request.FasciaTypeId != ElementId.InvalidElementId || request.GutterTypeId != ElementId.InvalidElementId))
        {
            var fasciaRequest = new RoofFasciaRequest
            {
                RoofId = ElementId.InvalidElementId,
                FasciaTypeId = request.FasciaTypeId,
                GutterTypeId = request.GutterTypeId,
                Mode = RoofFasciaCreationMode.Basic,
                CreateUpperFascia = request.FasciaTypeId != ElementId.InvalidElementId,
                CreateLowerGutter = request.GutterTypeId != ElementId.InvalidElementId,
                FasciaIncludesLowerEaves = request.FasciaIncludesLowerEaves,
                FlipGutterEdge = request.FlipGutterEdge,
                RestartFasciaPerEdge = request.RestartFasciaPerEdge,
                ProfileRotationAngle = request.ProfileRotationAngle,
                ProfileHorizontalOffsetMm = request.ProfileHorizontalOffsetMm,
                ProfileVerticalOffsetMm = request.ProfileVerticalOffsetMm,
                ReplaceExistingGeneratedShape = true
            };

            // The fascia and gutter counts are taken from this call's result, and at most 20 of
            // its messages are copied below.
            var fasciaResult = RoofFasciaEngine.ExecuteBatch(doc, createdRoofIds, fasciaRequest);
            result.CreatedFasciaCount = fasciaResult.CreatedFasciaCount;
            result.CreatedGutterCount = fasciaResult.CreatedGutterCount;

            foreach (var message in fasciaResult.Messages.Take(20))
                result.Messages.Add(message);
        }

        // Old canopies are removed in their own transaction after the new ones; Distinct covers an
        // opening id that appears more than once in the input.
        if (oldRoofIdsToDelete.Count > 0)
        {
            AQTransactionUtils.RunSuppressWarnings(
                doc,
                "32.RoofFascia - Delete Old Canopies",
                () => doc.Delete(oldRoofIdsToDelete.Distinct().ToList()));
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Scores each straight footprint edge against the target in plan. Direction differences are
    /// weighted by 1000, and midpoint distance and length difference in feet are added. A reversed
    /// but otherwise identical edge still scores 0. An edge scoring above 0.1 gives null, which
    /// Execute turns into an error.
    /// </summary>
    private static ModelCurve FindBestMatchingFootprintEdge(ModelCurveArray roofEdges, Line targetEdge)
    {
        ModelCurve bestMatch = null;
        var bestScore = double.MaxValue;

        var targetStart = FlattenToXY(targetEdge.GetEndPoint(0));
        var targetEnd = FlattenToXY(targetEdge.GetEndPoint(1));
        var targetDirection = (targetEnd - targetStart).Normalize();
        var targetMidpoint = FlattenToXY((targetStart + targetEnd) * 0.5);
        var targetLength = targetStart.DistanceTo(targetEnd);

        foreach (ModelCurve mc in roofEdges)
        {
            if (mc.GeometryCurve is not Line line)
                continue;

            var candidateStart = FlattenToXY(line.GetEndPoint(0));
            var candidateEnd = FlattenToXY(line.GetEndPoint(1));
            var candidateVector = candidateEnd - candidateStart;

            // Degenerate edges are skipped so that Normalize below never runs on a zero vector.
            if (candidateVector.GetLength() < 1e-9)
                continue;

            var candidateDirection = candidateVector.Normalize();
            var directionScore = Math.Abs(Math.Abs(candidateDirection.DotProduct(targetDirection)) - 1.0);
            var midpointScore = FlattenToXY((candidateStart + candidateEnd) * 0.5).DistanceTo(targetMidpoint);
            var lengthScore = Math.Abs(candidateStart.DistanceTo(candidateEnd) - targetLength);

            // With weight 1000, a deviation of 0.0001 in |cos| alone uses up the whole 0.1
            // tolerance.
            var score = directionScore * 1000.0 + midpointScore + lengthScore;
            if (score < bestScore)
            {
                bestScore = score;
                bestMatch = mc;
            }
        }

        return bestScore <= 0.1 ? bestMatch : null;
    }

    private static XYZ FlattenToXY(XYZ point)
        => new XYZ(point.X, point.Y, 0);

    /// <summary>
    /// Scans every roof in the document once per opening and returns those whose comment equals the
    /// current or legacy tag exactly, comparing case-sensitively.
    /// </summary>
    private static List<ElementId> FindExistingCanopyIdsForOpening(Document doc, ElementId openingId)
    {
        var newTag = $"{CanopyTagPrefix}{openingId.Value}";
        var legacyTag = $"{LegacyCanopyTagPrefix}{openingId.Value}";

        return new FilteredElementCollector(doc)
            .OfClass(typeof(RoofBase))
            .Cast<RoofBase>()
            .Where(roof =>
            {
                var commentParam = roof.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                var commentValue = commentParam?.AsString();
                return string.Equals(commentValue, newTag, StringComparison.Ordinal)
                    || string.Equals(commentValue, legacyTag, StringComparison.Ordinal);
            })
            .Select(roof => roof.Id)
            .ToList();
    }

    /// <summary>
    /// Finds where the wall surface is along the opening's facing direction,
    /// so the canopy edge sits on the wall face instead of at the insertion point.
    /// </summary>
    private static XYZ GetWallSurfacePoint(Wall wall, XYZ insertionPoint, XYZ facing)
    {
        var surfacePoint = insertionPoint;

        try
        {
            var opts = new Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine, ComputeReferences = true };
            var geom = wall.get_Geometry(opts);

            // Starting at -1 lets a face up to 1 ft behind the insertion point still be chosen;
            // among candidates, the face with the largest signed distance along its normal wins.
            var bestDistance = -1.0;

            foreach (var obj in geom)
            {
                if (obj is not Solid solid || solid.Volume <= 0)
                    continue;

                foreach (Face face in solid.Faces)
                {
                    var normal = face.ComputeNormal(new UV(0.5, 0.5));
                    // Keeps only faces whose midpoint normal lies within about 45° of the facing
                    // direction (cosine above 0.7).
                    if (normal.DotProduct(facing) <= 0.7)
                        continue;

                    var planePoint = face.Evaluate(new UV(0.5, 0.5));
                    Plane.CreateByNormalAndOrigin(normal, planePoint);
                    // The distance is measured along the face normal but applied along the facing
                    // direction. Example: a face 0.5 ft ahead gives a point 0.5 ft out from the
                    // insertion point.
                    var facingDistance = (face.Evaluate(new UV(0.5, 0.5)) - insertionPoint).DotProduct(normal);

                    if (facingDistance > bestDistance)
                    {
                        bestDistance = facingDistance;
                        surfacePoint = insertionPoint + facing * facingDistance;
                    }
                }
            }
        }
        catch
        {
            // Fall back to the insertion point.
        }

        return surfacePoint;
    }
}

/// <summary>
/// Summary reads, for example, "Created 3/4 canopies, 2 fascia, 0 gutter in 1.2s." for three
/// successes out of four openings.
/// </summary>
public class DoorCanopyResult
{
    public int OpeningCount { get; set; }
    public int SuccessCount { get; set; }
    public int ErrorCount { get; set; }
    public int CreatedFasciaCount { get; set; }
    public int CreatedGutterCount { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<string> Errors { get; } = new();
    public List<string> Messages { get; } = new();
    public string Summary => $"Created {SuccessCount}/{OpeningCount} canopies, {CreatedFasciaCount} fascia, {CreatedGutterCount} gutter in {Elapsed.TotalSeconds:F1}s.";
}

/// <summary>
/// Saved user settings are stored in millimetres and by element unique id, and SlopeDirection is
/// kept as the enum name, which defaults to AwayFromWall.
/// </summary>
public class DoorCanopySettings
{
    public const string Key = "RoofFascia.Canopy";
    public const string LegacyKey = "DoorCanopy";
    public string SelectedRoofTypeUniqueId { get; set; }
    public string SelectedFasciaTypeUniqueId { get; set; }
    public string SelectedGutterTypeUniqueId { get; set; }
    public string SelectedLevelUniqueId { get; set; }
    public double LevelOffsetMm { get; set; }
    public double WidthExtensionMm { get; set; } = 100;
    public double ProjectionMm { get; set; } = 600;
    public double SlopeDegrees { get; set; } = 15;
    public double HeightAboveOpeningMm { get; set; } = 50;
    public bool FlipOrientation { get; set; }
    public bool UseLevelOffset { get; set; }
    public bool CreateFascia { get; set; } = true;
    public bool CreateGutter { get; set; }
    public bool FasciaIncludesLowerEaves { get; set; }
    public bool FlipGutterEdge { get; set; }
    public bool RestartFasciaPerEdge { get; set; }
    public double ProfileRotationAngle { get; set; }
    public double ProfileHorizontalOffsetMm { get; set; }
    public double ProfileVerticalOffsetMm { get; set; }
    public string SlopeDirection { get; set; } = DoorCanopySlopeDirection.AwayFromWall.ToString();
}

/// <summary>
/// ToString returns Name so WPF lists show the type name directly.
/// </summary>
public sealed class DoorCanopyTypeOption
{
    public string Name { get; init; }
    public ElementId Id { get; init; }
    public string UniqueId { get; init; }
    public override string ToString() => Name;
}

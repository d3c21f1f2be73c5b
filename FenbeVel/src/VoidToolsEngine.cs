/*
 * Runs in two stages, shared by ValidateRequest and Execute. Check first resolves the host, the
 * planar face and the optional boundary polygon, and PlanTargets then builds a seeded list of UV
 * points, sizes and family rules. Execute turns each target into a face-hosted instance inside one
 * transaction, sizes it, cuts the host and writes the Comments tag. TaggedOnFace parses that tag
 * back for FindBatchesOnFace and for Sync. Sync, DeleteExtra and the batch listing all rely on the
 * tag format and on the plan's dense indices from 0.
 */
using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Plans openings on a planar face in its UV space, places the AQ_Void_* cutters there, cuts the
/// host with them and tags each cutter with its run id and index (in its Comments, as
/// "AQVoid|runId|index"), so that a run can be found, synced or deleted later.
/// </summary>
public static class VoidToolsEngine
{
    /// <summary>
    /// Every tag starts with this prefix; TaggedOnFace skips any Comments value that does not.
    /// </summary>
    private const string TagPrefix = "AQVoid|";
    /// <summary>
    /// Requests give sizes, spacing and clearance in millimetres, while the face's UV space and
    /// Revit parameters use feet; e.g. 250 mm / 304.8 = 0.8202 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;

    public static List<VoidToolsBatchInfo> FindBatchesOnFace(Document doc, ElementId hostId, string faceStableRef)
    {
        // A null or invalid host returns an empty list without scanning the model.
        if (doc == null || hostId == null || hostId == ElementId.InvalidElementId) return new List<VoidToolsBatchInfo>();
        // Newest run first: new run ids carry their creation time.
        return TaggedOnFace(doc, hostId, faceStableRef)
            .GroupBy(t => t.RunId)
            .OrderByDescending(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                // Sorting by index makes FirstElementId the run's lowest-index cutter. MaxIndex
                // can exceed Count - 1 when cutters of the run are gone; e.g. indices 0, 1 and 4
                // give Count 3 and MaxIndex 4.
                var ordered = g.OrderBy(t => t.Index).ToList();
                return new VoidToolsBatchInfo
                {
                    RunId = g.Key,
                    Count = ordered.Count,
                    FirstElementId = ordered[0].Instance.Id,
                    AllIds = ordered.Select(t => t.Instance.Id).ToList(),
                    MaxIndex = ordered.Max(t => t.Index)
                };
            })
            .ToList();
    }

    public static string DescribeElement(Element element) =>
        element == null ? "No face selected" : $"{element.Category?.Name} | {element.Name} | Id {element.Id.Value}";

    /// <summary>Elements a void family instance can cut.</summary>
    public static bool IsCandidateHost(Element element) =>
        element != null && !(element is ElementType) && InstanceVoidCutUtils.CanBeCutWithVoid(element);

    /// <summary>Checks the request against the document and reports how many openings fit.</summary>
    public static VoidToolsResult ValidateRequest(Document doc, VoidToolsRequest request)
    {
        // RunId is filled before any check, so even an error result carries the request's run id,
        // or an empty string for a null request.
        var result = new VoidToolsResult { RunId = request?.RunId ?? string.Empty };
        string error = Check(doc, request, out _, out PlanarFace face, out List<UV> boundary);
        if (error != null)
        {
            result.Errors = 1;
            result.Message = error;
            return result;
        }
        // Uses the same seeded planner as Execute, so the count reported here is the count Execute
        // would plan for an unchanged request and face; no transaction is opened.
        List<VoidToolsPlacementTarget> plan = PlanTargets(request, face.GetBoundingBox(), boundary);
        // Only FixedCount has a target count to fall short of; e.g. Count 20 with 17 planned gives
        // Skipped 3. Other modes report 0.
        result.Skipped = request.PlacementMode == VoidPlacementMode.FixedCount ? Math.Max(0, request.Count - plan.Count) : 0;
        result.Message = $"Valid. {plan.Count} openings fit on the face" + (result.Skipped > 0 ? $"; {result.Skipped} do not fit." : ".");
        return result;
    }

    /// <summary>
    /// Runs in its own transaction. Create New places a new run; Sync moves and resizes the run's
    /// cutters by index, adds missing ones and deletes the extra ones when DeleteExtra is set.
    /// </summary>
    public static VoidToolsResult Execute(Document doc, VoidToolsRequest request, Action<int, int> progress)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var result = new VoidToolsResult();
        string error = Check(doc, request, out Element host, out PlanarFace face, out List<UV> boundary);
        if (error != null)
        {
            result.Errors = 1;
            result.Message = error;
            return result;
        }
        // A transaction cannot be started while another one is open on the document, so a call
        // from inside one is refused before anything is planned.
        if (doc.IsModifiable)
        {
            result.Errors = 1;
            result.Message = "VoidTools opens its own transaction.";
            return result;
        }

        List<VoidToolsPlacementTarget> targets = PlanTargets(request, face.GetBoundingBox(), boundary);
        if (request.PlacementMode == VoidPlacementMode.FixedCount)
            result.Skipped = Math.Max(0, request.Count - targets.Count);
        // Create New gets a fresh id; Sync reuses the request's id, which Check has already
        // required to be non-blank.
        string runId = request.BatchMode == VoidBatchMode.Sync ? request.RunId : NewRunId();
        result.RunId = runId;
        // The face reference is parsed again here because NewFamilyInstance takes a Reference, not
        // the PlanarFace returned by Check.
        Reference faceRef = Reference.ParseFromStableRepresentation(doc, request.FaceStableReference);

        using (var transaction = new Transaction(doc, "FenbeVel - VoidTools " + runId))
        {
            transaction.Start();
            // The failures preprocessor is attached after Start and before any change, so failures
            // raised by this transaction's placements and cuts pass through it.
            var options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
            transaction.SetFailureHandlingOptions(options);

            // Maps a tag index to the cutter that carries it. In Create New mode it stays empty,
            // so every target is created.
            var existing = new Dictionary<int, FamilyInstance>();
            if (request.BatchMode == VoidBatchMode.Sync)
            {
                foreach (var tagged in TaggedOnFace(doc, host.Id, request.FaceStableReference).Where(t => t.RunId == runId))
                {
                    // When two cutters share an index, only the first one found is kept; the other
                    // is neither updated nor deleted.
                    if (!existing.ContainsKey(tagged.Index)) existing[tagged.Index] = tagged.Instance;
                }
                result.Existing = existing.Count;
            }

            int done = 0;
            foreach (VoidToolsPlacementTarget target in targets)
            {
                // A failing target is counted in Errors and logged, and the loop goes on, so the
                // other targets are still placed in the same transaction.
                try
                {
                    // The symbol is resolved from the rule's id for each target; face.Evaluate
                    // turns the planned UV point into a model point on the face.
                    target.Symbol = doc.GetElement(target.Rule.SymbolId) as FamilySymbol;
                    target.ModelPoint = face.Evaluate(target.Point);
                    if (target.Symbol == null) throw new InvalidOperationException("Family type " + target.Rule.FamilyName + " is no longer loaded.");
                    // Revit requires a family symbol to be active before instances of it can be
                    // placed.
                    if (!target.Symbol.IsActive) target.Symbol.Activate();

                    FamilyInstance instance;
                    // An existing cutter keeps its rotation and facing; only its type, location
                    // and size follow the new plan.
                    if (existing.TryGetValue(target.Index, out instance))
                    {
                        if (instance.GetTypeId() != target.Symbol.Id) instance.ChangeTypeId(target.Symbol.Id);
                        if (instance.Location is LocationPoint point) point.Point = target.ModelPoint;
                        result.Updated++;
                    }
                    else
                    {
                        // The angle is seeded from the request seed and the target index, so a
                        // given index gets the same angle on every run. unchecked lets the product
                        // wrap instead of throwing. With rotation off, the direction is the face's
                        // X axis.
                        double angle = request.RandomRotationEnabled ? new Random(unchecked(request.Seed * 7919 + target.Index)).NextDouble() * 2 * Math.PI : 0;
                        XYZ direction = face.XVector * Math.Cos(angle) + face.YVector * Math.Sin(angle);
                        instance = doc.Create.NewFamilyInstance(faceRef, target.ModelPoint, direction, target.Symbol);
                        // Flipping happens only at creation, and only when the family allows it.
                        if (request.FlipDepthDirection && instance.CanFlipFacing) instance.flipFacing();
                        // The tag, e.g. AQVoid|<run id>|3, is what FindBatchesOnFace and Sync
                        // parse back; its index is the target's position in the plan.
                        instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set($"{TagPrefix}{runId}|{target.Index}");
                        result.Created++;
                    }
                    // Sizes are written to both new and existing cutters, so Sync also resizes
                    // cutters it keeps.
                    SetSize(instance, target);

                    // A cut that already exists counts as applied. A failed cut keeps the cutter
                    // and is not counted in Errors; only the first such message is kept in
                    // CutDetail.
                    if (!InstanceVoidCutUtils.InstanceVoidCutExists(host, instance))
                    {
                        try
                        {
                            InstanceVoidCutUtils.AddInstanceVoidCut(doc, host, instance);
                            result.CutApplied++;
                        }
                        catch (Exception cutError)
                        {
                            if (string.IsNullOrEmpty(result.CutDetail)) result.CutDetail = cutError.Message;
                        }
                    }
                    else result.CutApplied++;
                }
                catch (Exception ex)
                {
                    result.Errors++;
                    if (string.IsNullOrEmpty(result.ErrorDetail)) result.ErrorDetail = ex.Message;
                    AQLogger.ErrorSilent("VoidToolsEngine.Execute", ex);
                }
                // Progress is reported after each target, whether it succeeded or not, as (done,
                // total).
                progress?.Invoke(++done, targets.Count);
            }

            if (request.BatchMode == VoidBatchMode.Sync && request.DeleteExtra)
            {
                // Plan indices run from 0 to targets.Count - 1, so any existing index at or above
                // the count has no target; e.g. a run of 12 synced to 9 targets deletes indices 9,
                // 10 and 11. The ids are copied to a list before deleting.
                foreach (var extra in existing.Where(e => e.Key >= targets.Count).Select(e => e.Value.Id).ToList())
                {
                    doc.Delete(extra);
                    result.Deleted++;
                }
            }

            // If the commit does not succeed, the model is unchanged, but the counters above still
            // show what was attempted.
            if (transaction.Commit() != TransactionStatus.Committed)
            {
                result.Errors++;
                result.Message = "The transaction was rolled back; the model is unchanged.";
            }
        }
        result.Elapsed = watch.Elapsed;
        return result;
    }

    /// <summary>
    /// The seeded plan in the face's UV space (feet): the same request and face give the same
    /// points, sizes and families. Each opening keeps MinSpacing to the others and
    /// EdgeClearance to the face edges (or to the boundary polygon).
    /// </summary>
    internal static List<VoidToolsPlacementTarget> PlanTargets(VoidToolsRequest request, BoundingBoxUV bounds, IList<UV> boundary)
    {
        var targets = new List<VoidToolsPlacementTarget>();
        // A request with no families, or a face with no bounds, gives an empty plan.
        if (request?.Families == null || request.Families.Count == 0 || bounds == null) return targets;
        // All randomness comes from this one generator, drawn in a fixed order per attempt: point
        // U, point V, the family rule, then one draw per size dimension. Changing that order
        // changes every plan for an existing seed, so Sync would move the run's cutters to
        // different points.
        var random = new Random(request.Seed);
        double clearance = request.EdgeClearanceMm / MmPerFoot, spacing = request.MinSpacingMm / MmPerFoot;

        // The zone: a corner or centre rectangle of ZoneSizePercent of the face, the whole face,
        // or the boundary polygon.
        double uMin = bounds.Min.U, uMax = bounds.Max.U, vMin = bounds.Min.V, vMax = bounds.Max.V;
        // ModelLines without a usable boundary (null, or fewer than 3 points) enters neither
        // branch below and samples the whole face.
        bool polygon = request.Zone == VoidToolsZone.ModelLines && boundary != null && boundary.Count >= 3;
        if (polygon)
        {
            uMin = boundary.Min(p => p.U); uMax = boundary.Max(p => p.U);
            vMin = boundary.Min(p => p.V); vMax = boundary.Max(p => p.V);
        }
        else if (request.Zone != VoidToolsZone.FullFace && request.Zone != VoidToolsZone.ModelLines)
        {
            // ZoneSizePercent is clamped to 5..100 and applied to each side. E.g. a 10 × 6 ft face
            // at 40 % gives a 4 × 2.4 ft TopLeft zone, which starts at the smallest U and reaches
            // down from the largest V.
            double share = Math.Max(5, Math.Min(100, request.ZoneSizePercent)) / 100.0;
            double du = (uMax - uMin) * share, dv = (vMax - vMin) * share;
            switch (request.Zone)
            {
                case VoidToolsZone.TopLeft: uMax = uMin + du; vMin = vMax - dv; break;
                case VoidToolsZone.TopRight: uMin = uMax - du; vMin = vMax - dv; break;
                case VoidToolsZone.BottomLeft: uMax = uMin + du; vMax = vMin + dv; break;
                case VoidToolsZone.BottomRight: uMin = uMax - du; vMax = vMin + dv; break;
                case VoidToolsZone.Center:
                    double cu = (uMin + uMax) / 2, cv = (vMin + vMax) / 2;
                    uMin = cu - du / 2; uMax = cu + du / 2; vMin = cv - dv / 2; vMax = cv + dv / 2;
                    break;
            }
        }
        // Clearance is kept to the face edges whatever the zone.
        double faceUMin = bounds.Min.U, faceUMax = bounds.Max.U, faceVMin = bounds.Min.V, faceVMax = bounds.Max.V;
        // Without a FocalPointUV, the focus is the centre of the face's bounding box.
        var center = new UV((faceUMin + faceUMax) / 2, (faceVMin + faceVMax) / 2);
        UV focus = request.FocalPointUV ?? center;
        // reach is half the box diagonal, the farthest any point of the box can be from its
        // centre; the 1e-9 floor keeps Near from dividing by zero on a degenerate face.
        double reach = Math.Max(1e-9, new UV(faceUMax - faceUMin, faceVMax - faceVMin).GetLength() / 2);

        // FixedCount stops at Count targets (at least 1) and tries up to 200 candidates per wanted
        // opening, e.g. 2000 for Count 10. The other modes set no target count and allow at most
        // 20000 attempts.
        int wanted = request.PlacementMode == VoidPlacementMode.FixedCount ? Math.Max(1, request.Count) : int.MaxValue;
        int attempts = request.PlacementMode == VoidPlacementMode.FixedCount ? Math.Max(1, request.Count) * 200 : 20000;
        int misses = 0;
        for (int attempt = 0; attempt < attempts && targets.Count < wanted; attempt++)
        {
            // Organic fill stops once 500 candidates in a row find no room.
            if (request.PlacementMode == VoidPlacementMode.OrganicFill && misses >= 500) break;
            var point = new UV(uMin + random.NextDouble() * (uMax - uMin), vMin + random.NextDouble() * (vMax - vMin));
            VoidToolsFamilyRule rule = PickRule(request.Families, random);
            // edge is measured to the nearest side of the face's UV bounding box, not to the
            // sampled zone.
            double edge = Math.Min(Math.Min(point.U - faceUMin, faceUMax - point.U), Math.Min(point.V - faceVMin, faceVMax - point.V));
            // In polygon mode, a point outside the polygon gets -1, which fails the edge test
            // below; for a point inside, the nearer of the box side and the polygon edge counts.
            if (polygon) edge = Math.Min(edge, InsidePolygon(boundary, point) ? DistanceToPolygon(boundary, point) : -1);
            // The last argument is half the shorter side of the box, which EdgeFade uses as its
            // scale.
            VoidToolsSize size = Size(request, rule, Grade(request, point, focus, center, reach, edge, Math.Min(faceUMax - faceUMin, faceVMax - faceVMin) / 2), random);
            double radius = Radius(rule, size);
            // A candidate fits when its whole bounding circle plus the clearance lies inside the
            // edge, and its centre is at least the two radii plus the spacing away from every
            // other centre. E.g. radii of 0.5 and 0.3 ft with 0.2 ft spacing need centres 1.0 ft
            // apart.
            bool fits = edge >= radius + clearance
                && targets.All(t => t.Point.DistanceTo(point) >= t.RadiusFeet + radius + spacing);
            // The rule and size are drawn before the fit test, so a rejected candidate still uses
            // up its random draws.
            if (!fits) { misses++; continue; }
            // misses counts only consecutive failures, so any success resets it.
            misses = 0;
            // Index equals the target's position in the list, so indices are dense from 0; Sync
            // and DeleteExtra depend on this.
            targets.Add(new VoidToolsPlacementTarget { Index = targets.Count, Point = point, RadiusFeet = radius, Rule = rule, Size = size });
        }
        return targets;
    }

    private static VoidToolsFamilyRule PickRule(List<VoidToolsFamilyRule> rules, Random random)
    {
        // Weighted pick in which negative weights count as 0, and all-zero weights return the
        // first rule. E.g. weights 3 and 1 give a total of 4 and a pick of 0..3. Picks 0–2 go
        // negative on the first rule; pick 3 leaves 0 after it and goes negative on the second.
        int total = rules.Sum(r => Math.Max(0, r.Weight));
        if (total <= 0) return rules[0];
        int pick = random.Next(total);
        foreach (var rule in rules)
        {
            pick -= Math.Max(0, rule.Weight);
            if (pick < 0) return rule;
        }
        return rules[rules.Count - 1];
    }

    /// <summary>0 (smallest) to 1 (largest) for the size distribution at a point.</summary>
    private static double Grade(VoidToolsRequest request, UV point, UV focus, UV center, double reach, double edge, double halfSpan)
    {
        // FalloffPower is floored at 0.1; Near is the distance divided by reach, capped at 1.
        double power = Math.Max(0.1, request.FalloffPower);
        double Near(UV from) => Math.Min(1, point.DistanceTo(from) / reach);
        switch (request.SizeDistribution)
        {
            // E.g. FocalGradient at half of reach with power 2 gives 1 - 0.5² = 0.75, so openings
            // there lean large; at reach or beyond, the grade is 0.
            case SizeDistributionMode.FocalGradient: return 1 - Math.Pow(Near(focus), power);
            case SizeDistributionMode.CenterLarger: return 1 - Math.Pow(Near(center), power);
            case SizeDistributionMode.CenterSmaller: return Math.Pow(Near(center), power);
            // EdgeFade grows from 0 at the face edge to 1 at half the shorter side inward; a
            // negative edge clamps to 0.
            case SizeDistributionMode.EdgeFade: return Math.Pow(Math.Max(0, Math.Min(1, edge / Math.Max(1e-9, halfSpan))), power);
            // -1 tells Size to draw each dimension uniformly.
            default: return -1;
        }
    }

    private static VoidToolsSize Size(VoidToolsRequest request, VoidToolsFamilyRule rule, double grade, Random random)
    {
        // Pick orders min and max, then places t along the range. t is either the grade jittered
        // by up to ±FalloffVariance and clamped to 0..1, or a uniform draw when the grade is
        // negative; each branch uses exactly one random draw. E.g. 100..300 mm with grade 0.75 and
        // variance 0 gives 250 mm.
        double Pick(double min, double max)
        {
            double lo = Math.Min(min, max), hi = Math.Max(min, max);
            double t = grade < 0 ? random.NextDouble()
                : Math.Max(0, Math.Min(1, grade + (random.NextDouble() * 2 - 1) * request.FalloffVariance));
            return lo + (hi - lo) * t;
        }
        // Shape is compared case-sensitively with "Round", and any other value is handled as a
        // rectangle. A rectangle's diameter stays 0, and a round's width and height stay 0.
        bool round = rule.Shape == "Round";
        double width = round ? 0 : Pick(request.MinWidthMm, request.MaxWidthMm);
        double height = round ? 0 : Pick(request.MinHeightMm, request.MaxHeightMm);
        double diameter = round ? Pick(request.MinDiameterMm, request.MaxDiameterMm) : 0;
        double depth = Pick(request.MinDepthMm, request.MaxDepthMm);
        return new VoidToolsSize
        {
            WidthMm = width, HeightMm = height, DiameterMm = diameter, DepthMm = depth,
            WidthFeet = width / MmPerFoot, HeightFeet = height / MmPerFoot, DiameterFeet = diameter / MmPerFoot, DepthFeet = depth / MmPerFoot
        };
    }

    /// <summary>Half the diagonal of a rectangle, half the diameter of a round: any rotation stays inside.</summary>
    private static double Radius(VoidToolsFamilyRule rule, VoidToolsSize size) =>
        rule.Shape == "Round" ? size.DiameterFeet / 2 : Math.Sqrt(size.WidthFeet * size.WidthFeet + size.HeightFeet * size.HeightFeet) / 2;

    /// <summary>
    /// Sizes are set by parameter name, in feet: Diameter for round shapes, Width and Height
    /// otherwise, and Depth for both. A parameter that is missing, read-only or not a double is
    /// skipped without error.
    /// </summary>
    private static void SetSize(FamilyInstance instance, VoidToolsPlacementTarget target)
    {
        void Set(string name, double feet)
        {
            Parameter p = instance.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(feet);
        }
        if (target.Rule.Shape == "Round") Set("Diameter", target.Size.DiameterFeet);
        else { Set("Width", target.Size.WidthFeet); Set("Height", target.Size.HeightFeet); }
        Set("Depth", target.Size.DepthFeet);
    }

    /// <summary>
    /// Returns null when the request can be used, otherwise the message to show; the out values are
    /// filled only as far as the checks got.
    /// </summary>
    private static string Check(Document doc, VoidToolsRequest request, out Element host, out PlanarFace face, out List<UV> boundary)
    {
        host = null; face = null; boundary = null;
        if (doc == null || request == null) return "No document or request.";
        host = doc.GetElement(request.HostId);
        if (host == null) return "The host no longer exists. Pick the face again.";
        if (!IsCandidateHost(host)) return "The host cannot be cut with a void.";
        // A stale or malformed stable reference throws, and is treated like a face that no longer
        // exists.
        try
        {
            Reference reference = Reference.ParseFromStableRepresentation(doc, request.FaceStableReference);
            // A face that is not planar also ends up null here, since the planner works in a flat
            // UV space.
            face = host.GetGeometryObjectFromReference(reference) as PlanarFace;
        }
        catch (Exception) { face = null; }
        if (face == null) return "The face is no longer valid. Pick the face again.";
        if (request.Families == null || request.Families.Count == 0) return "Select at least one loaded AQ void family.";
        if (request.Families.Any(f => !(doc.GetElement(f.SymbolId) is FamilySymbol))) return "A chosen family type is no longer loaded.";
        if (request.BatchMode == VoidBatchMode.Sync && string.IsNullOrWhiteSpace(request.RunId)) return "Select or enter a Run Id to sync.";
        // Reversed ranges are refused here, even though Size would order them itself.
        if (request.MinWidthMm > request.MaxWidthMm || request.MinHeightMm > request.MaxHeightMm
            || request.MinDiameterMm > request.MaxDiameterMm || request.MinDepthMm > request.MaxDepthMm)
            return "A minimum size is larger than its maximum.";
        if (request.Zone == VoidToolsZone.ModelLines)
        {
            // The polygon gets one vertex per curve: each curve's start point projected onto the
            // face, in the order of BoundaryCurveIds. The ids must therefore follow the boundary
            // around for the polygon tests to hold. Curves whose start point does not project onto
            // the face are dropped.
            PlanarFace target = face;
            boundary = request.BoundaryCurveIds
                .Select(id => (doc.GetElement(id) as CurveElement)?.GeometryCurve)
                .Where(c => c != null)
                .Select(c => target.Project(c.GetEndPoint(0))?.UVPoint)
                .Where(uv => uv != null)
                .ToList();
            if (boundary.Count < 3) return "Pick a closed model-line boundary on the face.";
        }
        return null;
    }

    /// <summary>
    /// New ids are "VT", the local time to the second, and four hex characters of a new GUID; the
    /// fixed-width time makes ordinal order follow creation order.
    /// </summary>
    private static string NewRunId() => "VT" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);

    private sealed class Tagged
    {
        public FamilyInstance Instance;
        public string RunId;
        public int Index;
    }

    /// <summary>
    /// Scans every family instance in the document. A tag must split on '|' into exactly three
    /// parts with an integer index, so a run id that contains '|' is never matched.
    /// </summary>
    private static IEnumerable<Tagged> TaggedOnFace(Document doc, ElementId hostId, string faceStableRef)
    {
        foreach (FamilyInstance instance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            string tag = instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            if (string.IsNullOrEmpty(tag) || !tag.StartsWith(TagPrefix, StringComparison.Ordinal)) continue;
            string[] parts = tag.Split('|');
            if (parts.Length != 3 || !int.TryParse(parts[2], out int index)) continue;
            Reference face = instance.HostFace;
            // An instance counts as on the host when either its Host or the element of its
            // HostFace is the host.
            bool onHost = instance.Host?.Id == hostId || face?.ElementId == hostId;
            if (!onHost) continue;
            // The face filter applies only when the instance has a HostFace and a face reference
            // is given; otherwise any tagged cutter on the host passes.
            if (face != null && !string.IsNullOrEmpty(faceStableRef) && face.ConvertToStableRepresentation(doc) != faceStableRef) continue;
            yield return new Tagged { Instance = instance, RunId = parts[1], Index = index };
        }
    }

    /// <summary>
    /// Even-odd test with a ray along +U: each edge that straddles the point's V and crosses to its
    /// right toggles inside. The straddle check also keeps b.V - a.V from being zero in the
    /// division.
    /// </summary>
    private static bool InsidePolygon(IList<UV> polygon, UV p)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            UV a = polygon[i], b = polygon[j];
            if ((a.V > p.V) != (b.V > p.V) && p.U < (b.U - a.U) * (p.V - a.V) / (b.V - a.V) + a.U) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Smallest distance from p to any edge of the closed polygon, including the edge from the last
    /// point back to the first. t clamps the projection onto the segment, and an edge of near-zero
    /// length is treated as its end point a.
    /// </summary>
    private static double DistanceToPolygon(IList<UV> polygon, UV p)
    {
        double best = double.MaxValue;
        for (int i = 0; i < polygon.Count; i++)
        {
            UV a = polygon[i], b = polygon[(i + 1) % polygon.Count], ab = b - a;
            double t = ab.DotProduct(ab) < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / ab.DotProduct(ab)));
            best = Math.Min(best, p.DistanceTo(a + ab * t));
        }
        return best;
    }
}

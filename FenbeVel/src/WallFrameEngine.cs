/*
 * Plans and builds framing members across one vertical, straight-edged wall face, and tags every
 * member so that a later call can find it, rebuild it or replace it. DiscoverSources lists the
 * candidate faces. Execute validates a request, projects the face into 2D millimetre coordinates,
 * asks AQWallFrameMath for segments for each enabled system, and turns each segment into a solid
 * trimmed to the face outline. It then either returns a preview or, in one transaction, creates
 * DirectShapes or framing instances, stamps two storage entities on each, and deletes the members
 * of the system it replaces. ReadSystemRequest rebuilds a stored request from one member, and
 * GetExistingIds finds all members that share a system id.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text.Json; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Structure; using Autodesk.Revit.DB.ExtensibleStorage;
namespace FenbeVel
{
    public static class WallFrameEngine
    {
        /// <summary>
        /// One candidate face: the owning wall's UniqueId, the face reference in stable string
        /// form, and the side as the ShellLayerType name ("Exterior" or "Interior").
        /// </summary>
        public sealed class WallFrameSource
        {
            public string HostUniqueId { get; set; }
            public string FaceStableReference { get; set; }
            public string Side { get; set; }
        }
        /// <summary>
        /// A member worked out before any document change: Start and End are the centreline moved
        /// off the face, Across is the web direction, Normal is the direction the member faces, and
        /// Shape is the solid already trimmed to the face.
        /// </summary>
        private sealed class Planned { public WallFrameSystemRequest Settings; public WallFrameMemberResult Result; public XYZ Start; public XYZ End; public XYZ Normal; public XYZ Across; public Solid Shape; }
        private const string AppId = "FenbeVel.WallFrame";
        private static readonly Guid SchemaId = new Guid("b9e82e60-5207-47b2-b70b-41f7a9d77966");
        private static readonly Guid RequestSchemaId = new Guid("33a6f6be-9e68-4815-9424-a236ff876411");
        /// <summary>
        /// Returns the registered request schema, or builds it on first use; Execute stores the
        /// full serialized request in its single RequestJson field.
        /// </summary>
        private static Autodesk.Revit.DB.ExtensibleStorage.Schema RequestSchema()
        {
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(RequestSchemaId);
            if (schema != null) return schema;
            var b = new SchemaBuilder(RequestSchemaId); b.SetSchemaName("FenbeVelWallFrameRequestV1"); b.SetReadAccessLevel(AccessLevel.Public); b.SetWriteAccessLevel(AccessLevel.Public); b.AddSimpleField("RequestJson", typeof(string)); return b.Finish();
        }
        /// <summary>
        /// Rebuilds the request that produced a member, using both the ownership entity and the
        /// request entity. The returned request carries the member's SystemId and is forced to
        /// PreviewOnly, so passing it to Execute only recomputes unless the caller clears that
        /// flag. It throws if the stored JSON names a different wall or face from the ownership
        /// entity.
        /// </summary>
        public static WallFrameRequest ReadSystemRequest(Document doc, long memberId)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            Element e = doc.GetElement(new ElementId(memberId));
            Autodesk.Revit.DB.ExtensibleStorage.Schema schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
            Autodesk.Revit.DB.ExtensibleStorage.Schema reqSchema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(RequestSchemaId);
            if (e == null || schema == null || reqSchema == null) throw new InvalidOperationException("SYSTEM_SETTINGS_NOT_FOUND");
            Autodesk.Revit.DB.ExtensibleStorage.Entity entity = e.GetEntity(schema);
            Autodesk.Revit.DB.ExtensibleStorage.Entity requestEntity = e.GetEntity(reqSchema);
            if (!entity.IsValid() || !requestEntity.IsValid()) throw new InvalidOperationException("SYSTEM_SETTINGS_NOT_FOUND");
            var deserialized = JsonSerializer.Deserialize<WallFrameRequest>(requestEntity.Get<string>(reqSchema.GetField("RequestJson")));
            if (deserialized == null) throw new InvalidOperationException("SYSTEM_SETTINGS_INVALID");
            var request = deserialized;
            request.ExistingSystemId = entity.Get<string>(schema.GetField("SystemId"));
            request.PreviewOnly = true;
            if (request.HostUniqueId != entity.Get<string>(schema.GetField("HostUniqueId")) || request.FaceStableReference != entity.Get<string>(schema.GetField("FaceStableReference"))) throw new InvalidOperationException("SYSTEM_SETTINGS_SOURCE_MISMATCH");
            return request;
        }
        /// <summary>
        /// Revit stores lengths in feet; 304.8 mm per foot, so Feet(609.6) is 2.0.
        /// </summary>
        private static double Feet(double mm) { return mm / 304.8; }
        private static double[] Mm(XYZ p) { return new[] { p.X * 304.8, p.Y * 304.8, p.Z * 304.8 }; }
        /// <summary>
        /// Returns the ownership schema, or builds it on first use. Its three fields tie each
        /// member to a system id, a host wall and a face; GetExistingIds and the update check in
        /// Execute match on them.
        /// </summary>
        private static Autodesk.Revit.DB.ExtensibleStorage.Schema MetadataSchema()
        {
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
            if (schema != null) return schema;
            SchemaBuilder b = new SchemaBuilder(SchemaId); b.SetSchemaName("FenbeVelWallFrameOwnership");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField("SystemId", typeof(string)); b.AddSimpleField("HostUniqueId", typeof(string)); b.AddSimpleField("FaceStableReference", typeof(string));
            return b.Finish();
        }
        /// <summary>
        /// Duplicate ids are read once, and ids that are not walls are skipped without error. A
        /// face is kept only when it is planar and its normal has no vertical part (|Z| &lt; 1e-6),
        /// the same test Execute applies.
        /// </summary>
        public static List<WallFrameSource> DiscoverSources(Document doc, long[] wallIds)
        {
            if (doc == null || wallIds == null || doc.IsFamilyDocument) throw new ArgumentException("PROJECT_AND_WALL_IDS_REQUIRED");
            var result = new List<WallFrameSource>();
            foreach (long raw in wallIds.Distinct())
            {
                Wall wall = doc.GetElement(new ElementId(raw)) as Wall; if (wall == null) continue;
                foreach (ShellLayerType side in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
                    foreach (Reference r in HostObjectUtils.GetSideFaces(wall, side))
                    {
                        PlanarFace face = wall.GetGeometryObjectFromReference(r) as PlanarFace;
                        if (face != null && Math.Abs(face.FaceNormal.Z) < 1e-6) result.Add(new WallFrameSource { HostUniqueId = wall.UniqueId, FaceStableReference = r.ConvertToStableRepresentation(doc), Side = side.ToString() });
                    }
            }
            return result;
        }
        /// <summary>
        /// Scans every non-type element in the document for an ownership entity with a matching
        /// SystemId. It returns an empty array when the schema was never registered or the id is
        /// blank, which is how a new system is recognised.
        /// </summary>
        public static long[] GetExistingIds(Document doc, string systemId)
        {
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId); if (schema == null || string.IsNullOrWhiteSpace(systemId)) return Array.Empty<long>();
            return new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => { var en = e.GetEntity(schema); return en.IsValid() && en.Get<string>(schema.GetField("SystemId")) == systemId; }).Select(e => e.Id.Value).ToArray();
        }
        public static WallFrameResult Execute(Document doc, WallFrameRequest request)
        {
            if (doc == null || request == null) throw new ArgumentNullException();
            // The document must not already be modifiable, because Execute opens its own
            // transaction later.
            if (doc.IsFamilyDocument || doc.IsReadOnly || doc.IsModifiable) throw new InvalidOperationException("DOCUMENT_UNSUPPORTED");
            foreach (double dim in new[] { request.EdgeClearanceMm, request.OpeningClearanceMm })
                if (!double.IsFinite(dim) || dim < 0) throw new ArgumentException("INVALID_CLEARANCE");
            Wall wall = doc.GetElement(request.HostUniqueId) as Wall; if (wall == null) throw new InvalidOperationException("WALL_LOST");
            string hostUid = wall.UniqueId;
            Reference faceRef = Reference.ParseFromStableRepresentation(doc, request.FaceStableReference);
            // The stable face reference must still resolve to the same wall the UniqueId names;
            // otherwise the request belongs to a different host.
            if (faceRef.ElementId != wall.Id) throw new InvalidOperationException("SOURCE_MISMATCH");
            PlanarFace face = wall.GetGeometryObjectFromReference(faceRef) as PlanarFace;
            if (face == null || Math.Abs(face.FaceNormal.Z) > 1e-6) throw new InvalidOperationException("VERTICAL_PLANAR_FACE_REQUIRED");
            // Sets up the 2D frame: across is the horizontal direction in the face (up × normal),
            // and up is world Z, so face coordinates are (along across, height).
            XYZ normal = face.FaceNormal.Normalize(); XYZ up = XYZ.BasisZ; XYZ across = up.CrossProduct(normal).Normalize(); XYZ origin = face.Origin;
            List<CurveLoop> loops = face.GetEdgesAsCurveLoops().ToList();
            // Only straight edges are allowed, because each loop is turned into a polygon from
            // curve start points alone.
            if (loops.Any(loop => loop.Any(curve => !(curve is Line)))) throw new InvalidOperationException("STRAIGHT_BOUNDARIES_REQUIRED");
            // Projects each loop's start points into millimetres from the face origin; a point 1
            // ft along across and 2 ft up becomes (304.8, 609.6). Outer boundary and opening loops
            // are kept as separate polygons.
            List<List<WallFramePoint2>> facePolygon = loops.Select(loop => loop.Select(curve => curve.GetEndPoint(0)).Select(p => new WallFramePoint2((p - origin).DotProduct(across) * 304.8, (p - origin).DotProduct(up) * 304.8)).ToList()).ToList();
            // Reusing an existing system id keeps the same identity, so replacement members can be
            // found again by the same id.
            WallFrameResult result = new WallFrameResult { SystemId = string.IsNullOrWhiteSpace(request.ExistingSystemId) ? Guid.NewGuid().ToString("D") : request.ExistingSystemId, Status = "Preview" };
            List<Planned> plans = new List<Planned>();
            // Both system slots must be present, even when disabled; a null slot throws, while a
            // disabled one is skipped.
            WallFrameSystemRequest[] systems = new[] { request.System1, request.System2 };
            for (int s = 0; s < systems.Length; s++)
            {
                WallFrameSystemRequest set = systems[s] ?? throw new ArgumentException("SYSTEM_REQUEST_REQUIRED");
                if (!set.Enabled) continue;
                foreach (double dim in new[] { set.WidthMm, set.DepthMm, set.ThicknessMm, set.FaceOffsetMm })
                    if (double.IsNaN(dim) || double.IsInfinity(dim)) throw new ArgumentException("NON_FINITE_DIMENSION");
                if (set.WidthMm <= 0 || set.DepthMm <= 0 || set.ThicknessMm <= 0) throw new ArgumentException("INVALID_PROFILE");
                string[] profiles = { "Solid Rect", "Hollow Rect", "C-Channel" };
                if (!profiles.Contains(set.Profile)) throw new ArgumentException("PROFILE_UNSUPPORTED");
                // Hollow and C-channel walls must leave a gap: with width 50, depth 100 and
                // thickness 25, 2×25 = 50 is not below min(50, 100), so the profile is rejected.
                if (set.Profile != "Solid Rect" && 2.0 * set.ThicknessMm >= Math.Min(set.WidthMm, set.DepthMm)) throw new ArgumentException("INVALID_THICKNESS");
                if (set.OutputMode != "DirectShape" && set.OutputMode != "Family") throw new ArgumentException("OUTPUT_UNSUPPORTED");
                // A MaterialId of -1 skips the check and passes an invalid id into the solid
                // options.
                if (set.MaterialId != -1 && !(doc.GetElement(new ElementId(set.MaterialId)) is Material)) throw new ArgumentException("MATERIAL_LOST");
                XYZ direction;
                switch (set.ReferenceDirection)
                {
                    case "World Vertical": direction = up; break; case "World Horizontal": direction = across; break;
                    case "Face U": direction = face.XVector.Normalize(); break; case "Face V": direction = face.YVector.Normalize(); break;
                    default: throw new ArgumentException("REFERENCE_DIRECTION_UNSUPPORTED");
                }
                // Converts the reference direction to a signed angle in degrees from vertical
                // within the face: World Vertical gives atan2(0, 1) = 0, and World Horizontal
                // gives atan2(-1, 0) = -90.
                double baseAngle = Math.Atan2(-direction.DotProduct(across), direction.DotProduct(up)) * 180.0 / Math.PI;
                if (!double.IsFinite(set.RotationAngleDeg) || Math.Abs(set.RotationAngleDeg) > 90) throw new ArgumentException("INVALID_ROTATION");
                // Folds the combined angle into [-90, 90], since a line and its reverse give the
                // same layout. For example, 170 + 30 = 200 becomes 20, and -90 + (-30) = -120
                // becomes 60.
                double angle = baseAngle + set.RotationAngleDeg; while (angle > 90) angle -= 180; while (angle < -90) angle += 180;
                // Chooses the planner: any clearance uses PlanWithClearance; otherwise Family
                // output uses PlanContained and DirectShape uses Plan. Only the first two receive
                // the member width.
                List<WallFrameSegment2> points = request.EdgeClearanceMm > 0 || request.OpeningClearanceMm > 0
                    ? AQWallFrameMath.PlanWithClearance(facePolygon, set.SpacingMm, angle, request.OriginXmm, request.OriginYmm, request.MinimumLengthMm, set.WidthMm, request.EdgeClearanceMm, request.OpeningClearanceMm)
                    : set.OutputMode == "Family"
                    ? AQWallFrameMath.PlanContained(facePolygon, set.SpacingMm, angle, request.OriginXmm, request.OriginYmm, request.MinimumLengthMm, set.WidthMm)
                    : AQWallFrameMath.Plan(facePolygon, set.SpacingMm, angle, request.OriginXmm, request.OriginYmm, request.MinimumLengthMm);
                // FlipNormal puts the member on the other side of the face plane; this direction
                // also drives the family orientation readback later.
                XYZ lineNormal = set.FlipNormal ? -normal : normal;
                foreach (WallFrameSegment2 pt in points)
                {
                    // Maps the 2D segment ends back to model space through the same origin, across
                    // and up used for the projection.
                    XYZ a = origin + across * Feet(pt.Start.X) + up * Feet(pt.Start.Y);
                    XYZ b = origin + across * Feet(pt.End.X) + up * Feet(pt.End.Y);
                    XYZ axis = (b - a).Normalize(); XYZ web = axis.CrossProduct(lineNormal).Normalize();
                    // Moves the profile centre off the face by the face offset plus half the
                    // depth. With offset 10 and depth 40 the centreline sits 30 mm from the face,
                    // so the profile's back lies on the offset plane.
                    XYZ nominal = a + lineNormal * Feet(set.FaceOffsetMm + set.DepthMm / 2.0);
                    List<CurveLoop> cut = AQGeometryUtils.CreateProfileCurveLoops(set.Profile, nominal, web, lineNormal, Feet(set.WidthMm), Feet(set.DepthMm), Feet(set.ThicknessMm), Feet(set.ThicknessMm), Feet(set.ThicknessMm), 0d);
                    Solid shape = GeometryCreationUtilities.CreateExtrusionGeometry(cut, axis, a.DistanceTo(b), new SolidOptions(new ElementId(set.MaterialId), ElementId.InvalidElementId));
                    // The clipping slab reaches past the member on both sides: offset -20 and
                    // depth 40 give 20 + 40 + 1000 = 1060 mm each way.
                    double depth = Feet(Math.Abs(set.FaceOffsetMm) + set.DepthMm + 1000);
                    // Extrudes all face loops, openings included, through the slab, so the
                    // intersection cuts each member to the face outline and out of its openings.
                    Solid half = GeometryCreationUtilities.CreateExtrusionGeometry(loops.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(-normal * depth))).ToList(), normal, 2 * depth);
                    shape = BooleanOperationsUtils.ExecuteBooleanOperation(shape, half, BooleanOperationsType.Intersect);
                    // Members trimmed to nothing (or near nothing) are dropped without error, so a
                    // system can end up with fewer members than segments.
                    if (shape == null || shape.Volume < 1e-9) continue;
                    // Family instances follow a straight line and cannot take the boolean trim, so
                    // family mode needs the trimmed solid to match the untrimmed extrusion within
                    // 1e-5 relative volume.
                    if (set.OutputMode == "Family")
                    {
                        FamilySymbol symbol = doc.GetElement(new ElementId(set.FamilySymbolId)) as FamilySymbol;
                        if (symbol == null || symbol.Category.BuiltInCategory != BuiltInCategory.OST_StructuralFraming || symbol.Family.FamilyPlacementType != FamilyPlacementType.CurveDrivenStructural) throw new InvalidOperationException("CURVE_DRIVEN_FRAMING_FAMILY_REQUIRED");
                        double upright = GeometryCreationUtilities.CreateExtrusionGeometry(cut, axis, a.DistanceTo(b)).Volume;
                        if (Math.Abs(shape.Volume - upright) > Math.Max(1e-8, upright * 1e-5)) throw new InvalidOperationException("FAMILY_BOUNDARY_TRIM_UNSUPPORTED");
                    }
                    // EndMm is the start shifted by the segment vector, so it lies on the offset
                    // centreline too; volume is turned from cubic feet to mm³.
                    WallFrameMemberResult mr = new WallFrameMemberResult { SystemIndex = s + 1, LengthMm = pt.LengthMm, StartMm = Mm(nominal), EndMm = Mm(nominal + b - a), LayoutStartMm = new double[] { pt.Start.X, pt.Start.Y }, LayoutEndMm = new double[] { pt.End.X, pt.End.Y }, VolumeMm3 = shape.Volume * Math.Pow(304.8, 3) };
                    plans.Add(new Planned { Settings = set, Result = mr, Start = nominal, End = nominal + b - a, Normal = lineNormal, Across = web, Shape = shape });
                    result.Members.Add(mr);
                }
            }
            // An empty plan after trimming fails before any comparison with an existing system or
            // any document change.
            if (plans.Count == 0) throw new InvalidOperationException("NO_MEMBERS");
            if (plans.Count > 10000) throw new InvalidOperationException("TOO_MANY_MEMBERS");
            long[] existing = GetExistingIds(doc, request.ExistingSystemId);
            // Updating a named system requires at least one surviving member tagged with it.
            if (!string.IsNullOrWhiteSpace(request.ExistingSystemId) && existing.Length == 0) throw new InvalidOperationException("SYSTEM_LOST");
            Autodesk.Revit.DB.ExtensibleStorage.Schema previousSchema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
            // Every old member must have been built from this exact wall and face reference, or
            // the replacement would delete members of another source.
            foreach (long id in existing)
            {
                Autodesk.Revit.DB.ExtensibleStorage.Entity oldMeta = doc.GetElement(new ElementId(id)).GetEntity(previousSchema);
                if (oldMeta.Get<string>(previousSchema.GetField("HostUniqueId")) != wall.UniqueId || oldMeta.Get<string>(previousSchema.GetField("FaceStableReference")) != request.FaceStableReference) throw new InvalidOperationException("UPDATE_SOURCE_MISMATCH");
            }
            // A preview returns here, before the AObveTix check and any transaction, so members
            // carry no ElementId.
            if (request.PreviewOnly) return result;
            if (!AObveTix.IsAllowed("WallFrame")) throw new InvalidOperationException("LICENSE_DENIED");
            List<long> created = new List<long>();
            using (Transaction t = new Transaction(doc, "FenbeVel: Wall Frame"))
            {
                if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("TRANSACTION_NOT_STARTED");
                // Installs DCQDeleteWarningSuppressor as the failures preprocessor and clears
                // failures after rollback.
                FailureHandlingOptions opts = t.GetFailureHandlingOptions(); opts.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor()); opts.SetClearAfterRollback(true); t.SetFailureHandlingOptions(opts);
                try
                {
                    Autodesk.Revit.DB.ExtensibleStorage.Schema schema = MetadataSchema();
                    Autodesk.Revit.DB.ExtensibleStorage.Schema requestSchema = RequestSchema();
                    string requestJson = JsonSerializer.Serialize(request);
                    List<(FamilyInstance Member, Planned Plan)> familyPlans = new List<(FamilyInstance, Planned)>();
                    // Family symbols are activated once each and the document is regenerated
                    // before the first instance is placed.
                    foreach (FamilySymbol symbol in plans.Where(p => p.Settings.OutputMode == "Family").Select(p => (FamilySymbol)doc.GetElement(new ElementId(p.Settings.FamilySymbolId))).Distinct()) if (!symbol.IsActive) symbol.Activate();
                    if (plans.Any(p => p.Settings.OutputMode == "Family")) doc.Regenerate();
                    foreach (Planned plan in plans)
                    {
                        Element e;
                        if (plan.Settings.OutputMode == "DirectShape")
                        {
                            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                            ds.ApplicationId = AppId; ds.ApplicationDataId = result.SystemId; ds.SetShape(new List<GeometryObject> { plan.Shape });
                            e = ds;
                        }
                        else
                        {
                            FamilySymbol symbol = (FamilySymbol)doc.GetElement(new ElementId(plan.Settings.FamilySymbolId));
                            if (!symbol.IsActive) throw new InvalidOperationException("FAMILY_ACTIVATION_FAILED");
                            // Hosts each instance on the level whose elevation is closest to the
                            // member's start height.
                            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => Math.Abs(l.Elevation - plan.Start.Z)).FirstOrDefault() ?? throw new InvalidOperationException("LEVEL_REQUIRED");
                            FamilyInstance member = doc.Create.NewFamilyInstance(Line.CreateBound(plan.Start, plan.End), symbol, level, StructuralType.Beam);
                            // Turns off end joins and zeroes offsets and extensions so the
                            // instance geometry stays on the planned line; the readback below
                            // depends on that.
                            StructuralFramingUtils.DisallowJoinAtEnd(member, 0); StructuralFramingUtils.DisallowJoinAtEnd(member, 1);
                            member.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);
                            member.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(1);
                            member.get_Parameter(BuiltInParameter.Y_OFFSET_VALUE)?.Set(0d);
                            member.get_Parameter(BuiltInParameter.Z_OFFSET_VALUE)?.Set(0d);
                            member.get_Parameter(BuiltInParameter.START_EXTENSION)?.Set(0d);
                            member.get_Parameter(BuiltInParameter.END_EXTENSION)?.Set(0d);
                            familyPlans.Add((member, plan));
                            e = member;
                        }
                        // Each element gets two entities: ownership fields that GetExistingIds and
                        // the update check match on, and the full request JSON that
                        // ReadSystemRequest reads back.
                        Autodesk.Revit.DB.ExtensibleStorage.Entity meta = new Autodesk.Revit.DB.ExtensibleStorage.Entity(schema);
                        meta.Set<string>(schema.GetField("SystemId"), result.SystemId); meta.Set<string>(schema.GetField("HostUniqueId"), hostUid); meta.Set<string>(schema.GetField("FaceStableReference"), request.FaceStableReference);
                        e.SetEntity(meta);
                        Autodesk.Revit.DB.ExtensibleStorage.Entity requestMeta = new Autodesk.Revit.DB.ExtensibleStorage.Entity(requestSchema);
                        requestMeta.Set<string>(requestSchema.GetField("RequestJson"), requestJson);
                        e.SetEntity(requestMeta);
                        // Writes the filter value now only if the parameter already exists; the
                        // loop after provisioning writes it again for every element.
                        e.LookupParameter("AQB_WallFrame")?.Set(result.SystemId);
                        plan.Result.ElementId = e.Id.Value; created.Add(e.Id.Value);
                    }
                    // Family instances are placed with the host's default orientation; after a
                    // regenerate each one is turned about its axis until its local Z matches the
                    // planned normal.
                    if (familyPlans.Count > 0)
                    {
                        doc.Regenerate();
                        foreach (var item in familyPlans)
                        {
                            FamilyInstance member = item.Member; Planned plan = item.Plan;
                            XYZ currentZ = member.GetTransform().BasisZ.Normalize(); XYZ axis = (plan.End - plan.Start).Normalize();
                            // Signed angle from the current local Z to the wanted normal, measured
                            // about the member axis; subtracting it from the bend angle cancels
                            // the difference.
                            double delta = Math.Atan2(axis.DotProduct(currentZ.CrossProduct(plan.Normal)), currentZ.DotProduct(plan.Normal));
                            Autodesk.Revit.DB.Parameter rotation = member.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
                            if (rotation == null || rotation.IsReadOnly) throw new InvalidOperationException("FAMILY_ROTATION_UNSUPPORTED");
                            rotation.Set(rotation.AsDouble() - delta);
                        }
                        doc.Regenerate();
                        foreach (var item in familyPlans)
                        {
                            // After the rotation, local Z must be within about 0.26 degrees of the
                            // normal (dot ≥ 0.99999).
                            if (item.Member.GetTransform().BasisZ.Normalize().DotProduct(item.Plan.Normal) < 0.99999) throw new InvalidOperationException("FAMILY_ORIENTATION_READBACK_FAILED");
                            Solid actual = AQGeometryUtils.GetLargestSolid(item.Member);
                            // The family solid must match the planned volume within 0.1%, so a
                            // wrong symbol size is caught.
                            if (actual == null || Math.Abs(actual.Volume - item.Plan.Shape.Volume) > Math.Max(1e-8, item.Plan.Shape.Volume * 0.001)) throw new InvalidOperationException("FAMILY_PROFILE_DIMENSIONS_MISMATCH");
                            // The family solid must also lie inside the planned shape within 0.1%,
                            // which catches a volume match in the wrong place.
                            Solid trimmed = BooleanOperationsUtils.ExecuteBooleanOperation(actual, item.Plan.Shape, BooleanOperationsType.Intersect);
                            if (trimmed == null || Math.Abs(trimmed.Volume - actual.Volume) > Math.Max(1e-8, actual.Volume * 0.001)) throw new InvalidOperationException("FAMILY_GEOMETRY_READBACK_FAILED");
                        }
                    }
                    // Makes sure the AQB_WallFrame text parameter exists and is bound to Generic
                    // Models and Structural Framing, so filters can select members by system id.
                    AQSharedParameterProvisionResult filterParameter = AQSharedParameterProvisioner.EnsureDefinitionAndBinding(
                        doc, "00.AQ_TOOLS_PARA", "AQB_WallFrame", new BuiltInCategory[] { BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_StructuralFraming }, SpecTypeId.String.Text, true, GroupTypeId.Data,
                        "FenbeVel wall frame system identity.", true, false);
                    // Missing identity must not stop the completed geometry result.
                    if (!filterParameter.Success) result.Warnings.Add("Chưa gắn được AQB_WallFrame để lọc: " + filterParameter.Message);
                    // Flush the new binding before reading/writing parameter values.
                    doc.Regenerate();
                    // When provisioning failed, a missing or unwritable parameter is tolerated;
                    // when it succeeded, any write or readback failure throws and rolls back all
                    // of the work.
                    foreach (long id in created) { Autodesk.Revit.DB.Parameter p = doc.GetElement(new ElementId(id)).LookupParameter("AQB_WallFrame"); if (p == null || p.IsReadOnly || !p.Set(result.SystemId)) { if (filterParameter.Success) throw new InvalidOperationException("FILTER_PARAMETER_WRITE_FAILED"); } else if (p.AsString() != result.SystemId) throw new InvalidOperationException("FILTER_PARAMETER_READBACK_FAILED"); }
                    if (existing.Length > 0)
                    {
                        // The old members are deleted only after the new ones exist, so a failure
                        // at any earlier step leaves the old system intact.
                        ICollection<ElementId> removed = doc.Delete(existing.Select(id => new ElementId(id)).ToList());
                        // If the deletion drags in any element outside the old system, the whole
                        // transaction is rolled back.
                        if (removed.Any(id => !existing.Contains(id.Value))) throw new InvalidOperationException("DEPENDENTS_OUTSIDE_SCOPE");
                    }
                    if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("COMMIT_FAILED");
                }
                catch { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); throw; }
            }
            // Confirms after commit that every created id still resolves, since failure processing
            // during commit could have removed elements.
            if (created.Any(id => doc.GetElement(new ElementId(id)) == null)) throw new InvalidOperationException("READBACK_FAILED");
            result.CreatedIds = created.ToArray(); result.RemovedCount = existing.Length; result.Status = "Committed";
            return result;
        }
    }
}

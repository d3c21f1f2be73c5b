/*
 * Creates framing members on planar roof faces in a Revit document and finds them again later by a
 * tag derived from the face reference. Execute and ExecuteValleyBeam follow the same steps inside
 * one transaction: check access, confirm the stored faces still respond, bind the AQB_RoofTruss
 * text parameter, optionally delete members already tagged for the same face or face pair, then
 * generate. GenerateTrusses builds an in-plane frame on one face and lays grid lines across it. It
 * intersects each line with the face outline and turns each inside span into a DirectShape solid
 * or a family instance; an optional second layer does the same crosswise. GenerateValleyBeams
 * computes where two face planes meet and places members only where both faces actually cover that
 * line. Every created element carries its tag in the DirectShape application data or in the
 * AQB_RoofTruss parameter, which the query methods read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace FenbeVel
{
    /// <summary>
    /// Roof truss engine — generates parametric framing members (rafters, purlins, valley beams) on a
    /// user-selected planar roof face. Output: DirectShapes or family instances.
    /// </summary>
    internal static class RoofTrussEngine
    {
        /// <summary>
        /// Written to ApplicationId of every DirectShape created by CommitDirectShape; the
        /// DirectShape queries match on it, so elements created under a different value are no
        /// longer found or replaced.
        /// </summary>
        private const string AppId = "FenbeVel.RoofTruss";
        /// <summary>
        /// Shared parameter group name passed to the provisioner when the AQB_RoofTruss definition
        /// is created or looked up.
        /// </summary>
        private const string SpGroupName = "00.AQ_TOOLS_PARA";
        /// <summary>
        /// Instance text parameter holding the face tag. Family instances are found only through
        /// it, because they have no application data fields.
        /// </summary>
        private const string SpParamName = "AQB_RoofTruss";

        // ───────────────────────────────────────────────────────────────
        // 1) Public API — counters / queries
        // ───────────────────────────────────────────────────────────────

        public static int CountExistingTrusses(Document doc, string stableRef)
        {
            // Counts both DirectShapes and structural framing instances carrying the tag for this
            // reference, exactly as GetExistingIds finds them.
            return GetExistingIds(doc, stableRef).Count;
        }

        /// <summary>
        /// Returns every element tagged for one face reference: DirectShapes matched on
        /// ApplicationId plus ApplicationDataId, and structural framing instances matched on the
        /// AQB_RoofTruss value. The tag is computed with FaceTag, so it must use the same reference
        /// string that was passed to Execute.
        /// </summary>
        public static List<ElementId> GetExistingIds(Document doc, string stableRef)
        {
            // A null document or empty reference yields an empty list instead of an exception, so
            // callers can count or delete without extra checks.
            if (doc == null || string.IsNullOrEmpty(stableRef)) return new List<ElementId>();
            var tag = FaceTag(stableRef);

            // DirectShapes need both the application id and the exact tag. DirectShapes from other
            // tools that happen to use the same tag string are not picked up.
            var ds = new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(d => d.ApplicationId == AppId && d.ApplicationDataId == tag)
                .Select(d => d.Id)
                .ToList();

            // Framing instances without the parameter give null from the null-conditional chain,
            // and null never equals a non-empty tag, so they are skipped.
            var fi = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .Cast<FamilyInstance>()
                .Where(f => f.LookupParameter(SpParamName)?.AsString() == tag)
                .Select(f => f.Id)
                .ToList();

            // DirectShape ids come first, then family instance ids; no id can appear in both lists
            // because the class filters differ.
            return ds.Concat(fi).ToList();
        }

        /// <summary>
        /// Collects the distinct single-face tags (prefix AQB_RT_) present in the model. Valley
        /// tags begin with AQB_VALLEY_, so they are not included here.
        /// </summary>
        public static HashSet<string> GetAllTrussTags(Document doc)
        {
            var tags = new HashSet<string>();
            foreach (DirectShape d in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)))
                if (d.ApplicationId == AppId && d.ApplicationDataId?.StartsWith("AQB_RT_") == true)
                    tags.Add(d.ApplicationDataId);

            // Framing instances are read through the parameter only; a missing parameter or a null
            // value leaves v null and the prefix test false.
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_StructuralFraming))
            {
                string v = e.LookupParameter(SpParamName)?.AsString();
                if (v?.StartsWith("AQB_RT_") == true) tags.Add(v);
            }
            return tags;
        }

        /// <summary>
        /// Returns the ids of all single-face roof members in the document, using the same AQB_RT_
        /// prefix rule as GetAllTrussTags.
        /// </summary>
        public static List<ElementId> GetAllTrussIds(Document doc)
        {
            if (doc == null) return new List<ElementId>();

            var ds = new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(d => d.ApplicationId == AppId && d.ApplicationDataId.StartsWith("AQB_RT_"))
                .Select(d => d.Id)
                .ToList();

            // The parameter is looked up three times per instance: existence, non-null value, then
            // the prefix test.
            var fi = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .Cast<FamilyInstance>()
                .Where(f => f.LookupParameter(SpParamName) != null && 
                            f.LookupParameter(SpParamName).AsString() != null && 
                            f.LookupParameter(SpParamName).AsString().StartsWith("AQB_RT_"))
                .Select(f => f.Id)
                .ToList();

            return ds.Concat(fi).ToList();
        }

        // ───────────────────────────────────────────────────────────────
        // 2) Parameter bootstrap — register AQB_RoofTruss on relevant categories.
        // ───────────────────────────────────────────────────────────────

        public static AQSharedParameterProvisionResult EnsureRoofTrussParameter(Document doc)
        {
            // We bind to BOTH OST_StructuralFraming and OST_GenericModel so the same
            // SP works for both output categories.
            var cats = new[]
            {
                BuiltInCategory.OST_GenericModel,
                BuiltInCategory.OST_StructuralFraming
            };
            // Binds AQB_RoofTruss as an instance text parameter in the Data group on both output
            // categories, visible but not user-modifiable. The result object from the provisioner
            // is passed through unchanged.
            return AQSharedParameterProvisioner.EnsureDefinitionAndBinding(
                doc,
                groupName: SpGroupName,
                parameterName: SpParamName,
                categories: cats,
                dataTypeId: SpecTypeId.String.Text,
                isInstance: true,
                parameterGroupId: GroupTypeId.Data,
                description: "FenbeVel: Roof truss source face reference. Used for project filtering and management.",
                visible: true,
                userModifiable: false);
        }
        // ───────────────────────────────────────────────────────────────
        // 3) Main execute — parametric member placement.
        // ───────────────────────────────────────────────────────────────

        public static RoofTrussResult Execute(
            Document doc,
            RoofTrussExecuteOptions? options,
            Action<double, string, int>? reportProgress = null)
        {
            // The permission check runs before argument validation and before any transaction
            // exists, so a refusal leaves the model untouched.
            if (!FenbeVel.AObveTix.IsAllowed("RoofTruss"))
            {
                throw new InvalidOperationException("Không có quyền Roof Truss; chưa thay đổi model.");
            }

            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Pre-flight reference staleness guard: surface a clear error if the stored
            // reference no longer resolves to a live face instead of silently no-op'ing.
            if (options!.Face == null)
            {
                throw new InvalidOperationException("FACE_LOST");
            }
            // Reading Area makes the API evaluate the face. Any exception from a reference that no
            // longer resolves is turned into the same FACE_LOST code as a null face.
            try { _ = options!.Face.Area; }
            catch { throw new InvalidOperationException("FACE_LOST"); }

            // The stopwatch covers the whole transaction, including parameter binding, deletion
            // and generation, and is stored in result.Elapsed.
            var sw = Stopwatch.StartNew();
            var result = new RoofTrussResult();

            using (var t = new Transaction(doc, "FenbeVel: Roof Truss Sync"))
            {
                // The failure preprocessor is installed on the transaction options before Start,
                // so it applies to every failure raised by the deletes and creations below.
                var fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
                t.SetFailureHandlingOptions(fho);
                t.Start();

                // Parameter binding happens inside the same transaction. Regenerate follows so the
                // binding is in place before new elements are created and their AQB_RoofTruss
                // parameter is looked up.
                EnsureRoofTrussParameter(doc);
                doc.Regenerate();

                // Smart sync: delete existing elements linked to this specific face
                // reference before regenerating.
                if (options!.IsSmartSync && !string.IsNullOrEmpty(options!.StableReference))
                {
                    // Only elements whose tag matches this face are removed; members of other
                    // faces stay. ExistingRemovedCount records how many were found, even when the
                    // list is empty.
                    var existingIds = GetExistingIds(doc, options!.StableReference);
                    result.ExistingRemovedCount = existingIds.Count;
                    if (existingIds.Count > 0)
                        doc.Delete(existingIds);
                }

                // Per-member failures are collected in result rather than thrown, so a partly
                // failed run still commits whatever was created.
                GenerateTrusses(doc, options!, result, reportProgress);

                // Commit is reached only if nothing above threw. An escaping exception leaves the
                // using block, and disposing an uncommitted started transaction rolls it back.
                t.Commit();
                sw.Stop();
                result.Elapsed = sw.Elapsed;
                return result;
            }
        }
        // ───────────────────────────────────────────────────────────────
        // 3.5) Valley Beam Engine — Generates a single structural member at the precise 
        // line of intersection (valley / hip) formed by two adjacent roof faces.
        // ───────────────────────────────────────────────────────────────

        public static List<ElementId> GetExistingValleyIds(Document doc, string ref1, string ref2)
        {
            // Same lookup as GetExistingIds, but the tag is built from two references with
            // ValleyFaceTag, so either selection order finds the same members.
            if (doc == null || string.IsNullOrEmpty(ref1) || string.IsNullOrEmpty(ref2)) return new List<ElementId>();
            // Either reference being empty returns early above, so the tag here is never the empty
            // string.
            string tag = ValleyFaceTag(ref1, ref2);

            // DirectShape valley members are matched on application id plus exact valley tag.
            var ds = new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(d => d.ApplicationId == AppId && d.ApplicationDataId == tag)
                .Select(d => d.Id)
                .ToList();

            // Family valley members are matched only on the AQB_RoofTruss value, as with
            // single-face members.
            var fi = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .Cast<FamilyInstance>()
                .Where(f => f.LookupParameter(SpParamName)?.AsString() == tag)
                .Select(f => f.Id)
                .ToList();

            // DirectShape ids come first, then family instance ids.
            return ds.Concat(fi).ToList();
        }

        /// <summary>
        /// Builds the pair tag. Example: refs "B:2" and "A:1" are ordered to "A:1","B:2", filtered
        /// to "A1","B2", and give "AQB_VALLEY_A1_B2"; swapping the inputs gives the same result.
        /// </summary>
        public static string ValleyFaceTag(string ref1, string ref2)
        {
            // An empty result here makes ExecuteValleyBeam skip smart-sync deletion and tag new
            // members with an empty string.
            if (string.IsNullOrEmpty(ref1) || string.IsNullOrEmpty(ref2)) return string.Empty;

            // Sort references alphabetically to ensure the valley beam tag is consistent 
            // regardless of the face selection order.
            string s1 = ref1;
            string s2 = ref2;
            // The order comes from string.Compare, so both references are swapped into one
            // canonical order before joining.
            if (string.Compare(s1, s2) > 0)
            {
                s1 = ref2;
                s2 = ref1;
            }

            // Combine filtered alphanumeric characters to keep the string clean and short
            string cleanRef1 = new string(s1.Where(char.IsLetterOrDigit).ToArray());
            string cleanRef2 = new string(s2.Where(char.IsLetterOrDigit).ToArray());

            // Fallback truncation if references exceed 20 characters
            string ext1 = cleanRef1.Length > 20 ? cleanRef1.Substring(cleanRef1.Length - 20) : cleanRef1;
            string ext2 = cleanRef2.Length > 20 ? cleanRef2.Substring(cleanRef2.Length - 20) : cleanRef2;

            // The underscore between the two parts keeps the two trimmed references apart in the
            // combined tag.
            return "AQB_VALLEY_" + ext1 + "_" + ext2;
        }

        /// <summary>
        /// Two-face counterpart of Execute. It runs the same permission, null and staleness checks,
        /// then opens one transaction to optionally delete the previous valley members for this
        /// face pair and to generate new ones.
        /// </summary>
        public static RoofTrussResult ExecuteValleyBeam(
            Document doc,
            RoofValleyExecuteOptions? options,
            Action<double, string, int>? reportProgress = null)
        {
            // As in Execute, the permission check comes first and throws before any transaction is
            // opened.
            if (!FenbeVel.AObveTix.IsAllowed("RoofTruss"))
            {
                throw new InvalidOperationException("Không có quyền Roof Truss; chưa thay đổi model.");
            }

            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (options == null) throw new ArgumentNullException(nameof(options));
            // Both faces must be present. A single missing face aborts with FACE_LOST before the
            // model is touched.
            if (options!.Face1 == null || options!.Face2 == null)
            {
                throw new InvalidOperationException("FACE_LOST");
            }

            // Touching Area on each face forces evaluation. Any exception from either face is
            // reported as FACE_LOST.
            try
            {
                _ = options!.Face1.Area;
                _ = options!.Face2.Area;
            }
            catch { throw new InvalidOperationException("FACE_LOST"); }

            // Elapsed covers the whole valley transaction.
            var sw = Stopwatch.StartNew();
            var result = new RoofTrussResult();

            // Same failure handling setup as in Execute, installed before Start.
            using (var t = new Transaction(doc, "FenbeVel: Valley Beam Sync"))
            {
                var fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
                t.SetFailureHandlingOptions(fho);
                t.Start();

                // Ensures the tag parameter is bound before any member is created and tagged.
                EnsureRoofTrussParameter(doc);
                doc.Regenerate();

                // The tag is computed once and passed to the generator, so deletion and creation
                // use the identical string.
                string targetTag = ValleyFaceTag(options!.StableReference1, options!.StableReference2);

                // Smart sync is skipped when the tag is empty, which happens whenever either
                // stable reference is empty.
                if (options!.IsSmartSync && !string.IsNullOrEmpty(targetTag))
                {
                    // Deletion is limited to members carrying this pair's tag; other valleys and
                    // single-face members remain.
                    var existingIds = GetExistingValleyIds(doc, options!.StableReference1, options!.StableReference2);
                    result.ExistingRemovedCount = existingIds.Count;
                    if (existingIds.Count > 0)
                        doc.Delete(existingIds);
                }

                // Generation errors are accumulated in result; only unexpected exceptions escape
                // and roll back the transaction.
                GenerateValleyBeams(doc, options!, result, targetTag, reportProgress);

                t.Commit();
                sw.Stop();
                result.Elapsed = sw.Elapsed;
                return result;
            }
        }

        /// <summary>
        /// Computes the model-space line where the two face planes meet. It keeps only the parts of
        /// that line covered by both face outlines and places one member per remaining span. Errors
        /// found before any member is placed are added to result, and the method returns early.
        /// </summary>
        private static void GenerateValleyBeams(
            Document doc,
            RoofValleyExecuteOptions options,
            RoofTrussResult result,
            string tag,
            Action<double, string, int> reportProgress)
        {
            // Only planar faces are handled; any other face type is reported once and nothing is
            // created.
            var p1 = options.Face1 as PlanarFace;
            var p2 = options.Face2 as PlanarFace;
            if (p1 == null || p2 == null)
            {
                result.Errors.Add("Valley beam requires two planar faces.");
                result.ErrorCount++;
                return;
            }

            // Extract transformed global face parameters
            XYZ n1 = options.FaceTransform1.OfVector(p1.FaceNormal).Normalize();
            XYZ p1Global = options.FaceTransform1.OfPoint(p1.Origin);

            XYZ n2 = options.FaceTransform2.OfVector(p2.FaceNormal).Normalize();
            XYZ p2Global = options.FaceTransform2.OfPoint(p2.Origin);

            // Direction of the line of intersection
            XYZ D = n1.CrossProduct(n2);
            // A length under 1e-4 means the planes are parallel, or almost parallel, and have no
            // usable intersection line.
            if (D.GetLength() < 1e-4)
            {
                result.Errors.Add("The selected roof faces are parallel; no valley or hip intersection exists.");
                result.ErrorCount++;
                return;
            }

            // For unit normals denom equals the squared length of D, so this second check also
            // rejects faces whose D length lies between 1e-4 and 1e-3.
            double dotN = n1.DotProduct(n2);
            double denom = 1.0 - dotN * dotN;
            if (denom < 1e-6)
            {
                result.Errors.Add("The selected faces are parallel or near-parallel.");
                result.ErrorCount++;
                return;
            }

            // Compute a point on the line of intersection: P_line = alpha * n1 + beta * n2
            double d1 = p1Global.DotProduct(n1);
            double d2 = p2Global.DotProduct(n2);

            // Solving n1·P=d1 and n2·P=d2 for P in the span of n1 and n2. Example: n1=(0,0,1),
            // d1=1 and n2=(1,0,0), d2=2 give dotN=0, alpha=1, beta=2, so P_line=(2,0,1) and
            // D=(0,1,0).
            double alpha = (d1 - d2 * dotN) / denom;
            double beta = (d2 - d1 * dotN) / denom;

            // Because P_line lies in the span of the normals, it is the point of the intersection
            // line closest to the model origin.
            XYZ P_line = alpha * n1 + beta * n2;
            XYZ dirLine = D.Normalize();

            var bigLine = Line.CreateBound(P_line - dirLine * 2000.0, P_line + dirLine * 2000.0);

            // Intersect line with the face boundary loops in global space
            var facesS1 = GetFaceLineIntersections(p1, options.FaceTransform1, bigLine, P_line, dirLine);
            var facesS2 = GetFaceLineIntersections(p2, options.FaceTransform2, bigLine, P_line, dirLine);

            // Crossings are turned into spans of the line that actually lie on each face.
            var intervals1 = GetActiveIntervals(p1, options.FaceTransform1, facesS1, P_line, dirLine);
            var intervals2 = GetActiveIntervals(p2, options.FaceTransform2, facesS2, P_line, dirLine);

            // Only stretches covered by both faces survive; for example, [0,5] on face 1 and [2,8]
            // on face 2 give [2,5].
            var activeIntervals = IntersectIntervals(intervals1, intervals2);
            if (activeIntervals.Count == 0)
            {
                result.Errors.Add("No overlapping intersection region found between the selected roof faces.");
                result.ErrorCount++;
                return;
            }

            // Convert parameters
            double W_feet = DCQUnitUtils.MmToFeet(options.WidthMm);
            double H_feet = DCQUnitUtils.MmToFeet(options.HeightMm);
            double T_feet = DCQUnitUtils.MmToFeet(options.ThicknessMm);
            // A non-positive flange thickness falls back to the general thickness, and a
            // non-positive web thickness falls back to the resulting flange value.
            double Tf_feet = options.FlangeThicknessMm > 0 ? DCQUnitUtils.MmToFeet(options.FlangeThicknessMm) : T_feet;
            double Tw_feet = options.WebThicknessMm > 0 ? DCQUnitUtils.MmToFeet(options.WebThicknessMm) : Tf_feet;
            double offZ_feet = DCQUnitUtils.MmToFeet(options.ZOffsetMm);
            // The minimum member length for valleys is a fixed 50 mm; it is not taken from
            // options.
            double minLength_feet = DCQUnitUtils.MmToFeet(50.0);
            // EndOffsetMm extends the member at both ends; a negative value shortens it.
            double extend_feet = DCQUnitUtils.MmToFeet(options.EndOffsetMm);

            // Cross-section local axes:
            // Normal of profile is the normalized sum of n1 and n2
            XYZ N_p = (n1 + n2).Normalize();
            // Flipping keeps the profile's up axis pointing toward +Z, whatever the normals'
            // orientation.
            if (N_p.Z < 0) N_p = -N_p; // Ensure profile points upward

            XYZ axisV = dirLine;
            // axisU is across the member, perpendicular both to the member axis and to the
            // bisecting normal.
            XYZ axisU = axisV.CrossProduct(N_p).Normalize();
            XYZ axisN = N_p;

            Level? docLevel = null;
            FamilySymbol? familySymbol = null;

            // Family modes need an active symbol and a host level. The symbol is activated inside
            // the open transaction, and the level is the one whose elevation is nearest P_line.Z.
            if (options.CreationMode == "FamilyFraming" || options.CreationMode == "FamilyFaceBase")
            {
                if (options.FamilySymbolId != null && options.FamilySymbolId != ElementId.InvalidElementId)
                {
                    familySymbol = doc.GetElement(options.FamilySymbolId) as FamilySymbol;
                    if (familySymbol != null && !familySymbol.IsActive) familySymbol.Activate();
                }
                docLevel = FindClosestLevel(doc, P_line.Z);
            }

            // Any CreationMode that is neither DirectShape nor a family mode creates nothing, yet
            // each interval still advances the progress counter.
            bool isDS = options.CreationMode == "DirectShape";
            bool isFF = options.CreationMode == "FamilyFraming";

            int totalIntervals = activeIntervals.Count;
            int currentIdx = 0;

            // Each overlapping span becomes one member, so a valley interrupted by an opening
            // gives several members.
            foreach (var interval in activeIntervals)
            {
                double localVStart = interval.Item1;
                double localVEnd = interval.Item2;

                // Extended limits
                double vStart = localVStart - extend_feet;
                double vEnd = localVEnd + extend_feet;
                double lengthStart = vEnd - vStart;

                // Spans shorter than 50 mm after extension are skipped without an error. The
                // counter still advances, but no progress is reported for them.
                if (lengthStart < minLength_feet)
                {
                    currentIdx++;
                    continue;
                }

                // DirectShape members are solids built directly in model coordinates, because the
                // valley axes are already global.
                if (isDS)
                {
                    try
                    {
                        // The base point is moved down half the section height along the bisector
                        // and then up by the Z offset, so the offset is measured from that lowered
                        // position.
                        XYZ basePt = P_line + axisV * vStart - axisN * (H_feet / 2.0) + axisN * offZ_feet;
                        Solid memberSolid = BuildTrussMemberSolid(basePt, axisU, axisV, axisN, options.ProfileType, W_feet, H_feet, T_feet, Tf_feet, Tw_feet, lengthStart, options.MaterialId);
                        // A false return, from a null solid or a failed DirectShape creation, is
                        // counted as an error without adding a message.
                        if (CommitDirectShape(doc, memberSolid, tag))
                            result.SuccessCount++;
                        else
                            result.ErrorCount++;
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Valley member DirectShape build failed: {ex.Message}");
                        result.ErrorCount++;
                    }
                }
                else if (familySymbol != null && docLevel != null)
                {
                    try
                    {
                        bool created;
                        // FamilyFraming receives the unextended span ends plus the extension as
                        // start and end extension parameters, so the extension is applied by the
                        // beam instance.
                        if (isFF)
                        {
                            XYZ startPtAxis = P_line + axisV * localVStart + axisN * offZ_feet;
                            XYZ endPtAxis = P_line + axisV * localVEnd + axisN * offZ_feet;
                            // The bisecting normal is passed as the roll reference for
                            // CalculateBeamRotation.
                            created = PlaceFamilyFraming(doc, familySymbol, docLevel, startPtAxis, endPtAxis, axisN, tag, extend_feet, extend_feet, options.WidthMm, options.HeightMm, options.ThicknessMm, options.ZOffsetMm, options.FlangeThicknessMm, options.WebThicknessMm, options.FilletRadiusMm);
                        }
                        else
                        {
                            // FaceBase has no extension parameters, so it receives the already
                            // extended end points.
                            XYZ basePointV = P_line + axisV * vStart + axisN * offZ_feet;
                            XYZ topPointV = P_line + axisV * vEnd + axisN * offZ_feet;
                            created = PlaceFamilyFaceBase(doc, familySymbol, docLevel, basePointV, topPointV, axisN, tag, options.WidthMm, options.HeightMm, options.ThicknessMm, options.ZOffsetMm, options.FlangeThicknessMm, options.WebThicknessMm, options.FilletRadiusMm);
                        }

                        if (created)
                            result.SuccessCount++;
                        else
                            result.ErrorCount++;
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Valley Family build failed: {ex.Message}");
                        result.ErrorCount++;
                    }
                }

                // The counter moves per interval, so a progress value of 100 is reached on the
                // last interval only if no earlier iteration skipped reporting.
                currentIdx++;
                if (reportProgress != null)
                    reportProgress(currentIdx * 100.0 / totalIntervals, $"Generating Valley Beams... {currentIdx}/{totalIntervals}", result.SuccessCount);
            }
        }

        /// <summary>
        /// Transforms each boundary edge of the face into model space, intersects it with the long
        /// line, and records each hit as its signed distance from pLine along dir.
        /// </summary>
        private static List<double> GetFaceLineIntersections(PlanarFace face, Transform transform, Line longLine, XYZ pLine, XYZ dir)
        {
            var sList = new List<double>();
            foreach (var cl in face.GetEdgesAsCurveLoops())
            {
                foreach (var curve in cl)
                {
                    var transformedCurve = curve.CreateTransformed(transform);
                    // AQRevitCompat.IntersectPoints supplies the intersection points for each line
                    // and edge pair; every point it returns is recorded.
                    var results = AQRevitCompat.IntersectPoints(longLine, transformedCurve);
                    foreach (var p in results)
                    {
                        // Projecting onto the unit direction gives one scalar per hit, so later
                        // interval logic is one-dimensional.
                        double s = (p - pLine).DotProduct(dir);
                        sList.Add(s);
                    }
                }
            }
            return sList;
        }

        /// <summary>
        /// Turns boundary crossings into spans lying on the face. Hits are sorted and merged, and
        /// each gap between neighbouring hits is kept when its midpoint lies on the face. Example:
        /// hits at -3, 0 and 4 test midpoints -1.5 and 2.
        /// </summary>
        private static List<Tuple<double, double>> GetActiveIntervals(PlanarFace face, Transform transform, List<double> sList, XYZ pLine, XYZ dir)
        {
            var uniqueS = new List<double>();
            foreach (var s in sList.OrderBy(x => x))
            {
                // Hits closer than 1e-3 ft are merged. A line passing through a vertex is hit once
                // per adjoining edge, and without the merge that would create an empty span.
                if (uniqueS.Count == 0 || Math.Abs(s - uniqueS.Last()) > 1e-3)
                {
                    uniqueS.Add(s);
                }
            }

            var intervals = new List<Tuple<double, double>>();
            // Fewer than two distinct hits mean the line only touches the face, so no span exists.
            if (uniqueS.Count < 2) return intervals;

            for (int i = 0; i < uniqueS.Count - 1; i++)
            {
                double s1 = uniqueS[i];
                double s2 = uniqueS[i + 1];
                double sMid = (s1 + s2) / 2.0;

                XYZ pMidGlobal = pLine + dir * sMid;
                // The midpoint is moved back into the face's own coordinates, because the face
                // geometry is not transformed.
                XYZ pMidLocal = transform.Inverse.OfPoint(pMidGlobal);

                var projResult = face.Project(pMidLocal);
                // A projection distance under 1e-3 ft means the midpoint lies on the face, so the
                // whole span between the two hits is treated as covered.
                if (projResult != null && projResult.Distance < 1e-3)
                {
                    intervals.Add(new Tuple<double, double>(s1, s2));
                }
            }

            return intervals;
        }

        /// <summary>
        /// Pairwise overlap of two span lists in O(n·m). Each overlapping pair yields one span from
        /// the larger start to the smaller end.
        /// </summary>
        private static List<Tuple<double, double>> IntersectIntervals(List<Tuple<double, double>> list1, List<Tuple<double, double>> list2)
        {
            var result = new List<Tuple<double, double>>();
            foreach (var i1 in list1)
            {
                foreach (var i2 in list2)
                {
                    double mx = Math.Max(i1.Item1, i2.Item1);
                    double mn = Math.Min(i1.Item2, i2.Item2);
                    // Overlaps of 1e-3 ft or less, including spans that only touch, are dropped.
                    if (mx < mn - 1e-3)
                    {
                        result.Add(new Tuple<double, double>(mx, mn));
                    }
                }
            }
            return result;
        }
        // ───────────────────────────────────────────────────────────────
        // 4) Core generation
        // ───────────────────────────────────────────────────────────────

        internal static void GenerateTrusses(
            Document doc,
            RoofTrussExecuteOptions options,
            RoofTrussResult result,
            Action<double, string, int> reportProgress)
        {
            var planarFace = options.Face as PlanarFace;
            if (planarFace == null)
            {
                result.Errors.Add("RoofTruss currently supports planar faces only.");
                result.ErrorCount++;
                return;
            }

            // Calculate local UV orientations for Primary Layer
            BuildPlanarContext(
                planarFace,
                options.ReferenceDirection,
                options.RotationRadians,
                options.FlipNormal,
                options.HeightMm,
                out var origin,
                out var axisU,
                out var axisV,
                out var normal,
                out var uMin1,
                out var uMax1,
                out var vMin1,
                out var vMax1,
                out var clippingSolid1,
                out var boundaryPolygons1);

            // offsetVector1 is the side of the face members are placed on. With FlipNormal it
            // points against the face normal, and the Z offset is applied along it.
            var offsetVector1 = options.FlipNormal ? -normal : normal;
            // Both layers use this one tag, so smart sync deletes and recreates rafters and
            // purlins together.
            string tag = FaceTag(options.StableReference);

            // Calculate local UV orientations for Secondary Layer (1-Way or 2-Way)
            XYZ origin2 = null;
            XYZ axisU2 = null;
            XYZ axisV2 = null;
            XYZ normal2 = null;
            double uMin2 = 0, uMax2 = 0, vMin2 = 0, vMax2 = 0;
            Solid clippingSolid2 = null;
            List<List<UV>> boundaryPolygons2 = null;
            XYZ offsetVector2 = null;

            // The second layer uses the same face with its own reference direction, rotation, flip
            // and height, so its frame, extents and clipping slab are computed independently.
            if (options.Is2Way)
            {
                BuildPlanarContext(
                    planarFace,
                    options.ReferenceDirection2,
                    options.RotationRadians2,
                    options.FlipNormal2,
                    options.HeightMm2,
                    out origin2,
                    out axisU2,
                    out axisV2,
                    out normal2,
                    out uMin2,
                    out uMax2,
                    out vMin2,
                    out vMax2,
                    out clippingSolid2,
                    out boundaryPolygons2);

                // Left null in one-way mode; the secondary loop below runs only when Is2Way is
                // true, so it is never read then.
                offsetVector2 = options.FlipNormal2 ? -normal2 : normal2;
            }

            // Level resolution for Family modes
            Level? docLevel = null;
            FamilySymbol? familySymbol1 = null;
            FamilySymbol? familySymbol2 = null;

            // Symbols and level are resolved if either layer uses a family mode, since both layers
            // share docLevel.
            if (options.CreationMode == "FamilyFraming" || options.CreationMode == "FamilyFaceBase" ||
                options.CreationMode2 == "FamilyFraming" || options.CreationMode2 == "FamilyFaceBase")
            {
                if (options.FamilySymbolId != null && options.FamilySymbolId != ElementId.InvalidElementId)
                {
                    familySymbol1 = doc.GetElement(options.FamilySymbolId) as FamilySymbol;
                    if (familySymbol1 != null && !familySymbol1.IsActive)
                        familySymbol1.Activate();
                }

                // The second symbol is loaded only in two-way mode. A missing or invalid id leaves
                // it null, and purlins in family mode are then skipped silently.
                if (options.Is2Way && options.FamilySymbolId2 != null && options.FamilySymbolId2 != ElementId.InvalidElementId)
                {
                    familySymbol2 = doc.GetElement(options.FamilySymbolId2) as FamilySymbol;
                    if (familySymbol2 != null && !familySymbol2.IsActive)
                        familySymbol2.Activate();
                }

                // The level nearest the face origin, measured in model coordinates, hosts every
                // family member of both layers.
                docLevel = FindClosestLevel(doc, options.FaceTransform.OfPoint(origin).Z);
            }

            // These flags apply to layer 1 only; layer 2 reads CreationMode2 into its own flags
            // further down.
            bool isDS = options.CreationMode == "DirectShape";
            bool isFF = options.CreationMode == "FamilyFraming";

            // Spacing is clamped to at least 0.1 ft, so a zero or negative SpacingMm cannot make
            // the grid loops run without end.
            double spacing_feet = Math.Max(0.1, DCQUnitUtils.MmToFeet(options.SpacingMm));
            double customOriginVal = 0.0;
            if (options.HasCustomOrigin && options.CustomOriginPoint != null)
            {
                // The custom origin (picked in model coordinates) is taken into the face's own
                // coordinates, projected onto the face and measured along axisU, so it becomes a
                // U coordinate on the same scale as the grid. When projection fails the origin
                // stays at 0.
                var proj = options.Face.Project(options.FaceTransform.Inverse.OfPoint(options.CustomOriginPoint));
                if (proj != null)
                {
                    var pLocalWorld = options.Face.Evaluate(proj.UVPoint);
                    customOriginVal = (pLocalWorld - origin).DotProduct(axisU);
                }
            }

            // The boundary offset widens the gridded U range on both sides. Grid lines outside the
            // face then find no hits and produce nothing.
            double boundaryOffset_feet1 = DCQUnitUtils.MmToFeet(options.BoundaryOffsetMm);
            double uMinAdj1 = uMin1 - boundaryOffset_feet1;
            double uMaxAdj1 = uMax1 + boundaryOffset_feet1;

            // Primary grid positions are U coordinates; each becomes a rafter line running along
            // axisV.
            var gridLines = GenerateGridLines(uMinAdj1, uMaxAdj1, options.GridAlignment, options.DistributionMode, spacing_feet, options.MemberCount, options.HasCustomOrigin, customOriginVal);

            // Secondary Layer Grid Lines
            var gridLines2 = new List<double>();
            if (options.Is2Way)
            {
                // The secondary spacing gets the same 0.1 ft floor as the primary spacing.
                double spacing2_feet = Math.Max(0.1, DCQUnitUtils.MmToFeet(options.SpacingMm2));
                double customOriginVal2 = 0.0;
                if (options.HasCustomOrigin && options.CustomOriginPoint != null)
                {
                    // The same picked point is used for both layers, but for purlins it is
                    // measured along axisV2, since their grid runs in V.
                    var proj2 = options.Face.Project(options.FaceTransform.Inverse.OfPoint(options.CustomOriginPoint));
                    if (proj2 != null)
                    {
                        var pLocalWorld2 = options.Face.Evaluate(proj2.UVPoint);
                        customOriginVal2 = (pLocalWorld2 - origin2).DotProduct(axisV2);
                    }
                }
                
                // The boundary offset for layer 2 widens the V range.
                double boundaryOffset_feet2 = DCQUnitUtils.MmToFeet(options.BoundaryOffsetMm2);
                double vMinAdj2 = vMin2 - boundaryOffset_feet2;
                double vMaxAdj2 = vMax2 + boundaryOffset_feet2;

                // Secondary grid positions are V coordinates; each becomes a purlin running along
                // axisU2.
                gridLines2 = GenerateGridLines(vMinAdj2, vMaxAdj2, options.GridAlignment2, options.DistributionMode2, spacing2_feet, options.MemberCount2, options.HasCustomOrigin, customOriginVal2);
            }
            
            // The progress denominator counts all grid lines of both layers, including lines that
            // later find no hits.
            int totalPrimary = gridLines.Count;
            int totalSecondary = gridLines2.Count;
            int totalGridLines = totalPrimary + totalSecondary;
            int currentLineIdx = 0;

            // Progress starts at 0 before any member is built.
            reportProgress?.Invoke(0, "Preparing grid...", 0);

            double width_feet = DCQUnitUtils.MmToFeet(options.WidthMm);
            double height_feet = DCQUnitUtils.MmToFeet(options.HeightMm);
            double thickness_feet = DCQUnitUtils.MmToFeet(options.ThicknessMm);
            // Flange thickness falls back to the general thickness, and web thickness falls back
            // to the flange value, as in the valley generator.
            double flangeThk_feet = options.FlangeThicknessMm > 0 ? DCQUnitUtils.MmToFeet(options.FlangeThicknessMm) : thickness_feet;
            double webThk_feet = options.WebThicknessMm > 0 ? DCQUnitUtils.MmToFeet(options.WebThicknessMm) : flangeThk_feet;
            double zOffset_feet = DCQUnitUtils.MmToFeet(options.ZOffsetMm);
            // MinMemberLengthMm drops short spans created by narrow corners of the outline.
            double minLength_feet = DCQUnitUtils.MmToFeet(options.MinMemberLengthMm);
            double startOffset_feet = DCQUnitUtils.MmToFeet(options.StartOffsetMm);
            double endOffset_feet = DCQUnitUtils.MmToFeet(options.EndOffsetMm);

            // ────── PRIMARY LAYER PROCESSING ──────
            foreach (double currentU in gridLines)
            {
                // V values where the vertical grid line U=currentU crosses any boundary loop,
                // sorted ascending.
                var polygonHits = CollectPlanarHits(boundaryPolygons1, currentU);

                // One hit means the line only grazes the outline, so no span is generated.
                if (polygonHits.Count >= 2)
                {
                    var intervals = new List<Tuple<double, double>>();
                    // Hits are paired in order (0,1), (2,3), ... following the even-odd rule: the
                    // line enters the outline at one hit and leaves at the next. With an odd count
                    // the last hit is left unpaired.
                    for (int i = 0; i < polygonHits.Count - 1; i += 2)
                    {
                        double vStart = polygonHits[i];
                        double vEnd = polygonHits[i + 1];
                        // The length test includes both offsets. Example: span 2 to 2.3 ft with
                        // offsets 0.1 ft each gives 0.5 ft, which passes a 0.4 ft minimum.
                        if ((vEnd - vStart) + startOffset_feet + endOffset_feet >= minLength_feet)
                        {
                            intervals.Add(new Tuple<double, double>(vStart, vEnd));
                        }
                    }

                    foreach (var interval in intervals)
                    {
                        double localVStart = interval.Item1;
                        double localVEnd = interval.Item2;

                        // Extend chord coordinates using start and end offsets
                        double actualVStart = localVStart - startOffset_feet;
                        // Example: span 2 to 8 ft with start offset 0.5 and end offset 1 gives
                        // actualVStart 1.5 and extendedLength 7.5.
                        double extendedLength = (localVEnd + endOffset_feet) - actualVStart;
                        // The base point is at the extended start on this grid line, moved off the
                        // face by the Z offset along offsetVector1.
                        XYZ basePointV = origin + axisU * currentU + axisV * actualVStart + offsetVector1 * zOffset_feet;

                        if (isDS)
                        {
                            try
                            {
                                // The base point is moved half the member height along the
                                // unflipped face normal. offsetVector1 is passed as the profile's
                                // normal axis, and the solid is extruded along axisV.
                                Solid memberSolidLocal = BuildTrussMemberSolid(
                                    basePointV + normal * (height_feet / 2.0),
                                    axisU,
                                    axisV,
                                    offsetVector1,
                                    options.ProfileType,
                                    width_feet,
                                    height_feet,
                                    thickness_feet,
                                    flangeThk_feet,
                                    webThk_feet,
                                    extendedLength,
                                    options.MaterialId);

                                // Clipping to the slab trims member ends to the face outline; it
                                // needs IsCutEnds and a clipping solid that was built
                                // successfully.
                                bool useSolidCut = options.IsCutEnds && clippingSolid1 != null;
                                // A negative end offset turns clipping off, so shortened members
                                // keep their own length instead of being intersected with the
                                // slab.
                                if (useSolidCut && options.EndOffsetMm < -0.01)
                                {
                                    useSolidCut = false;
                                }

                                if (useSolidCut)
                                {
                                    try
                                    {
                                        // A result of 1e-5 cubic feet or less is ignored and the
                                        // unclipped solid is kept, so a failed intersection never
                                        // replaces a member with nothing.
                                        var isecSolid = BooleanOperationsUtils.ExecuteBooleanOperation(memberSolidLocal, clippingSolid1,
                                            BooleanOperationsType.Intersect);
                                        if (isecSolid != null && isecSolid.Volume > 1e-5) memberSolidLocal = isecSolid;
                                    }
                                    catch
                                    {
                                        // When the boolean throws, the member is retried with
                                        // small in-plane shifts. A successful intersection is
                                        // shifted back by the inverse, so the final solid sits
                                        // where the unshifted one would.
                                        var nudges = new[]
                                        {
                                            Transform.CreateTranslation(axisU * 0.0023 + axisV * 0.0031),
                                            Transform.CreateTranslation(axisU * -0.0017 + axisV * 0.0029),
                                            Transform.CreateTranslation(axisU * 0.0035 + axisV * -0.0021)
                                        };
                                        bool success = false;
                                        foreach (var nudge in nudges)
                                        {
                                            try
                                            {
                                                var movedSolid = SolidUtils.CreateTransformed(memberSolidLocal, nudge);
                                                var isecSolid = BooleanOperationsUtils.ExecuteBooleanOperation(movedSolid, clippingSolid1,
                                                    BooleanOperationsType.Intersect);
                                                if (isecSolid != null && isecSolid.Volume > 1e-5)
                                                {
                                                    // Moving the clipped result back with nudge.Inverse
                                                    // restores the member's position; only the clipped
                                                    // shape is kept from the shifted attempt.
                                                    memberSolidLocal = SolidUtils.CreateTransformed(isecSolid, nudge.Inverse);
                                                    success = true;
                                                    break;
                                                }
                                            }
                                            catch { }
                                        }
                                        // If every shift fails, the member is still created
                                        // unclipped; only a log entry records it.
                                        if (!success)
                                        {
                                            AQLogger.ErrorSilent($"[RoofTruss] Boolean clipping failed for Layer 1 member at U={currentU} even after nudges, using unclipped geometry.");
                                        }
                                    }
                                }

                                // The solid is built in face coordinates. It is moved into the
                                // model with FaceTransform unless that transform is the identity,
                                // which saves a copy.
                                Solid finalSolid = options.FaceTransform.IsIdentity ? memberSolidLocal : SolidUtils.CreateTransformed(memberSolidLocal, options.FaceTransform);
                                // The DirectShape gets the face tag both as application data and,
                                // if bound, as the AQB_RoofTruss value.
                                if (CommitDirectShape(doc, finalSolid, tag))
                                    result.SuccessCount++;
                                else
                                    result.ErrorCount++;
                            }
                            catch (Exception ex)
                            {
                                result.Errors.Add($"Layer 1 element build failed at U={currentU}: {ex.Message}");
                                result.ErrorCount++;
                            }
                        }
                        else if (familySymbol1 != null && docLevel != null)
                        {
                            try
                            {
                                // The placement side is transformed into model space and negated
                                // before it is passed as the roll reference, so family members use
                                // the opposite sense of offsetVector1.
                                var normalLocal = options.FaceTransform.OfVector(offsetVector1).Normalize();
                                var normalFinal = -normalLocal;

                                bool created;
                                if (isFF)
                                {
                                    // FamilyFraming uses the unextended span ends; the start and
                                    // end offsets go to the beam's extension parameters instead.
                                    var startPt = origin + axisU * currentU + axisV * localVStart + offsetVector1 * zOffset_feet;
                                    var startPtGlobal = options.FaceTransform.OfPoint(startPt);
                                    var endPt = origin + axisU * currentU + axisV * localVEnd + offsetVector1 * zOffset_feet;
                                    var endPtGlobal = options.FaceTransform.OfPoint(endPt);
                                    created = PlaceFamilyFraming(doc, familySymbol1, docLevel, startPtGlobal, endPtGlobal, normalFinal, tag, startOffset_feet, endOffset_feet, options.WidthMm, options.HeightMm, options.ThicknessMm, options.ZOffsetMm, options.FlangeThicknessMm, options.WebThicknessMm, options.FilletRadiusMm);
                                }
                                else
                                {
                                    // FaceBase places a point-based instance, so it receives the
                                    // already extended ends in model coordinates.
                                    var basePointGlobal = options.FaceTransform.OfPoint(basePointV);
                                    var topPointGlobal = options.FaceTransform.OfPoint(basePointV + axisV * extendedLength);
                                    created = PlaceFamilyFaceBase(doc, familySymbol1, docLevel, basePointGlobal, topPointGlobal, normalFinal, tag, options.WidthMm, options.HeightMm, options.ThicknessMm, options.ZOffsetMm, options.FlangeThicknessMm, options.WebThicknessMm, options.FilletRadiusMm);
                                }

                                if (created)
                                    result.SuccessCount++;
                                else
                                    result.ErrorCount++;
                            }
                            catch (Exception ex)
                            {
                                result.Errors.Add($"Layer 1 Family build failed at U={currentU}: {ex.Message}");
                                result.ErrorCount++;
                            }
                        }
                    }

                    // Only grid lines with at least two hits advance the counter, so the reported
                    // percentage can stay below 100 when some lines miss the face.
                    currentLineIdx++;
                    reportProgress?.Invoke(currentLineIdx * 100.0 / totalGridLines, $"Generating Rafters... {currentLineIdx}/{totalGridLines}", result.SuccessCount);
                }
            }

            // ────── SECONDARY LAYER PROCESSING (PURLINS) ──────
            if (options.Is2Way)
            {
                // Layer 2 has its own section, offset, minimum length and end offsets, converted
                // the same way as layer 1.
                double width_feet2 = DCQUnitUtils.MmToFeet(options.WidthMm2);
                double height_feet2 = DCQUnitUtils.MmToFeet(options.HeightMm2);
                double thickness_feet2 = DCQUnitUtils.MmToFeet(options.ThicknessMm2);
                double flangeThk_feet2 = options.FlangeThicknessMm2 > 0 ? DCQUnitUtils.MmToFeet(options.FlangeThicknessMm2) : thickness_feet2;
                double webThk_feet2 = options.WebThicknessMm2 > 0 ? DCQUnitUtils.MmToFeet(options.WebThicknessMm2) : flangeThk_feet2;
                double zOffset_feet2 = DCQUnitUtils.MmToFeet(options.ZOffsetMm2);
                double minLength_feet2 = DCQUnitUtils.MmToFeet(options.MinMemberLengthMm2);
                double startOffset_feet2 = DCQUnitUtils.MmToFeet(options.StartOffsetMm2);
                double endOffset_feet2 = DCQUnitUtils.MmToFeet(options.EndOffsetMm2);

                // Layer 2 chooses DirectShape or family mode independently of layer 1.
                bool isDS2 = options.CreationMode2 == "DirectShape";
                bool isFF2 = options.CreationMode2 == "FamilyFraming";

                foreach (double currentV in gridLines2)
                {
                    // U values where the horizontal grid line V=currentV crosses the secondary
                    // boundary loops, sorted ascending.
                    var polygonHitsU = CollectPlanarHitsV(boundaryPolygons2, currentV);

                    if (polygonHitsU.Count >= 2)
                    {
                        var intervals2D = new List<Tuple<double, double>>();
                        // Pairing and the minimum length test follow the same even-odd rule as the
                        // primary layer, but along U.
                        for (int i = 0; i < polygonHitsU.Count - 1; i += 2)
                        {
                            double uStart = polygonHitsU[i];
                            double uEnd = polygonHitsU[i + 1];
                            if ((uEnd - uStart) + startOffset_feet2 + endOffset_feet2 >= minLength_feet2)
                            {
                                intervals2D.Add(new Tuple<double, double>(uStart, uEnd));
                            }
                        }

                        foreach (var interval in intervals2D)
                        {
                            double localUStart = interval.Item1;
                            double localUEnd = interval.Item2;

                            // Physically extend/shorten purlin length based on Start & End offsets
                            double actualUStart = localUStart - startOffset_feet2;
                            // Example: span 1 to 6 ft with start offset 0.2 and end offset -0.3
                            // gives actualUStart 0.8 and length 4.9.
                            double extendedLength2 = (localUEnd + endOffset_feet2) - actualUStart;
                            // The purlin base point is at the extended start along axisU2 on this
                            // V line, moved off the face by the layer 2 Z offset.
                            XYZ basePointU = origin2 + axisU2 * actualUStart + axisV2 * currentV + offsetVector2 * zOffset_feet2;

                            if (isDS2)
                            {
                                try
                                {
                                    // BuildTrussMemberSolid2 builds the profile in the V and
                                    // normal plane and extrudes it along axisU2, so purlins run
                                    // crosswise to rafters.
                                    Solid memberSolidLocal2 = BuildTrussMemberSolid2(
                                        basePointU + normal2 * (height_feet2 / 2.0),
                                        axisU2,
                                        axisV2,
                                        offsetVector2,
                                        options.ProfileType2,
                                        width_feet2,
                                        height_feet2,
                                        thickness_feet2,
                                        flangeThk_feet2,
                                        webThk_feet2,
                                        extendedLength2,
                                        options.MaterialId2);

                                    // Same clipping rule as layer 1: it needs IsCutEnds2 and a
                                    // clipping slab, and a negative EndOffsetMm2 turns it off.
                                    bool useSolidCut2 = options.IsCutEnds2 && clippingSolid2 != null;
                                    if (useSolidCut2 && options.EndOffsetMm2 < -0.01)
                                    {
                                        useSolidCut2 = false;
                                    }

                                    if (useSolidCut2)
                                    {
                                        try
                                        {
                                            var isecSolid2 = BooleanOperationsUtils.ExecuteBooleanOperation(memberSolidLocal2, clippingSolid2,
                                                BooleanOperationsType.Intersect);
                                            if (isecSolid2 != null && isecSolid2.Volume > 1e-5) memberSolidLocal2 = isecSolid2;
                                        }
                                        catch
                                        {
                                            // The same three shifts are tried, expressed in the
                                            // layer 2 axes.
                                            var nudges = new[]
                                            {
                                                Transform.CreateTranslation(axisU2 * 0.0023 + axisV2 * 0.0031),
                                                Transform.CreateTranslation(axisU2 * -0.0017 + axisV2 * 0.0029),
                                                Transform.CreateTranslation(axisU2 * 0.0035 + axisV2 * -0.0021)
                                            };
                                            bool success2 = false;
                                            foreach (var nudge in nudges)
                                            {
                                                try
                                                {
                                                    var movedSolid2 = SolidUtils.CreateTransformed(memberSolidLocal2, nudge);
                                                    var isecSolid2 = BooleanOperationsUtils.ExecuteBooleanOperation(movedSolid2, clippingSolid2,
                                                        BooleanOperationsType.Intersect);
                                                    if (isecSolid2 != null && isecSolid2.Volume > 1e-5)
                                                    {
                                                        memberSolidLocal2 = SolidUtils.CreateTransformed(isecSolid2, nudge.Inverse);
                                                        success2 = true;
                                                        break;
                                                    }
                                                }
                                                catch { }
                                            }
                                            if (!success2)
                                            {
                                                AQLogger.ErrorSilent($"[RoofTruss] Boolean clipping failed for Layer 2 member at V={currentV} even after nudges, using unclipped geometry.");
                                            }
                                        }
                                    }

                                    // As for layer 1, the local solid is moved into the model only
                                    // when FaceTransform is not the identity.
                                    Solid finalSolid2 = options.FaceTransform.IsIdentity ? memberSolidLocal2 : SolidUtils.CreateTransformed(memberSolidLocal2, options.FaceTransform);
                                    if (CommitDirectShape(doc, finalSolid2, tag))
                                        result.SuccessCount++;
                                    else
                                        result.ErrorCount++;
                                }
                                catch (Exception ex)
                                {
                                    result.Errors.Add($"Layer 2 element build failed at V={currentV}: {ex.Message}");
                                    result.ErrorCount++;
                                }
                            }
                            else if (familySymbol2 != null && docLevel != null)
                            {
                                try
                                {
                                    // The roll reference is negated the same way as for layer 1,
                                    // from offsetVector2.
                                    var normalLocal2 = options.FaceTransform.OfVector(offsetVector2).Normalize();
                                    var normalFinal2 = -normalLocal2;

                                    bool created2;
                                    if (isFF2)
                                    {
                                        // Unextended purlin ends are passed together with the
                                        // layer 2 offsets as extension parameters.
                                        var startPt = origin2 + axisU2 * localUStart + axisV2 * currentV + offsetVector2 * zOffset_feet2;
                                        var startPtGlobal = options.FaceTransform.OfPoint(startPt);
                                        var endPt = origin2 + axisU2 * localUEnd + axisV2 * currentV + offsetVector2 * zOffset_feet2;
                                        var endPtGlobal = options.FaceTransform.OfPoint(endPt);
                                        created2 = PlaceFamilyFraming(doc, familySymbol2, docLevel, startPtGlobal, endPtGlobal, normalFinal2, tag, startOffset_feet2, endOffset_feet2, options.WidthMm2, options.HeightMm2, options.ThicknessMm2, options.ZOffsetMm2, options.FlangeThicknessMm2, options.WebThicknessMm2, options.FilletRadiusMm2);
                                    }
                                    else
                                    {
                                        // FaceBase purlins receive the extended ends along axisU2.
                                        var basePointGlobal = options.FaceTransform.OfPoint(basePointU);
                                        var topPointGlobal = options.FaceTransform.OfPoint(basePointU + axisU2 * extendedLength2);
                                        created2 = PlaceFamilyFaceBase(doc, familySymbol2, docLevel, basePointGlobal, topPointGlobal, normalFinal2, tag, options.WidthMm2, options.HeightMm2, options.ThicknessMm2, options.ZOffsetMm2, options.FlangeThicknessMm2, options.WebThicknessMm2, options.FilletRadiusMm2);
                                    }

                                    if (created2)
                                        result.SuccessCount++;
                                    else
                                        result.ErrorCount++;
                                }
                                catch (Exception ex)
                                {
                                    result.Errors.Add($"Layer 2 Family build failed at V={currentV}: {ex.Message}");
                                    result.ErrorCount++;
                                }
                            }
                        }

                        // The counter continues from the primary total, so both layers share one
                        // progress scale.
                        currentLineIdx++;
                        reportProgress?.Invoke(currentLineIdx * 100.0 / totalGridLines, $"Generating Purlins... {currentLineIdx}/{totalGridLines}", result.SuccessCount);
                    }
                }
            }
        }

        // ───────────────────────────────────────────────────────────────
        // 5) Geometry helpers
        // ───────────────────────────────────────────────────────────────

        internal static List<double> GenerateGridLines(double min, double max, string alignment, string distributionMode, double spacing, int count, bool hasCustomOrigin, double customOriginVal)
        {
            // Returns grid positions within [min, max]. "SpacingCount" places count lines at a
            // fixed spacing from an anchor; "EndPinned" divides the range evenly into count lines;
            // any other mode fills the range at the given spacing. A 1e-4 tolerance keeps
            // positions that land on an end.
            var lines = new List<double>();
            double length = max - min;
            // A degenerate range returns the single position min in every mode, even when count is
            // zero.
            if (length <= 1e-5)
            {
                lines.Add(min);
                return lines;
            }

            // Example: min 0, max 10, spacing 3, count 5, Left gives 0, 3, 6, 9, 12; 12 falls
            // outside and is dropped.
            if (distributionMode == "SpacingCount")
            {
                if (count <= 0) return lines;
                // A spacing of almost zero is replaced by 1.0 ft here and in the fill mode below.
                if (spacing <= 1e-5) spacing = 1.0;

                // A custom origin replaces the alignment anchor, but alignment still chooses
                // whether lines grow up, down or both ways from it.
                double anchor = min;
                if (hasCustomOrigin)
                {
                    anchor = customOriginVal;
                }
                else
                {
                    if (alignment == "Right") anchor = max;
                    else if (alignment == "Center") anchor = min + length / 2.0;
                }

                for (int i = 0; i < count; i++)
                {
                    double pos;
                    if (alignment == "Center")
                    {
                        // Center spreads lines symmetrically around the anchor. Example: count 3,
                        // spacing 3, anchor 5 gives 2, 5, 8.
                        pos = anchor + (i - (count - 1) / 2.0) * spacing;
                    }
                    else if (alignment == "Right")
                    {
                        pos = anchor - i * spacing;
                    }
                    else
                    {
                        pos = anchor + i * spacing;
                    }

                    // Positions outside the range are dropped, so fewer than count lines can be
                    // returned.
                    if (pos >= min - 0.0001 && pos <= max + 0.0001)
                    {
                        lines.Add(pos);
                    }
                }

                // Right and Center produce positions out of order, so the list is sorted for the
                // callers.
                lines.Sort();
                return lines;
            }

            // Example: min 0, max 10, count 3 gives 0, 5 and 10. Spacing is ignored, and both ends
            // always get a line.
            if (distributionMode == "EndPinned")
            {
                if (count <= 0) return lines;
                if (count == 1)
                {
                    lines.Add(min + length / 2.0);
                    return lines;
                }
                // count is at least 2 here, so the divisor is never zero.
                double actualSpacing = length / (count - 1);
                for (int i = 0; i < count; i++)
                {
                    lines.Add(min + i * actualSpacing);
                }
                return lines;
            }

            // Fill mode: the spacing is fixed and the number of lines follows from the range
            // length.
            if (spacing <= 1e-5) spacing = 1.0;

            if (hasCustomOrigin)
            {
                double startVal = customOriginVal - Math.Ceiling((customOriginVal - min) / spacing) * spacing;
                for (double val = startVal; val <= max + 0.0001; val += spacing)
                {
                    if (val >= (min - 0.0001)) lines.Add(val);
                }
                return lines;
            }

            // Example: range 0 to 10, spacing 3 gives midpoint 5 plus 8, 2, which sort to 2, 5, 8.
            if (alignment == "Center")
            {
                double midPoint = min + length / 2.0;
                lines.Add(midPoint);
                for (double val = midPoint + spacing; val <= max + 0.0001; val += spacing) lines.Add(val);
                for (double val = midPoint - spacing; val >= min - 0.0001; val -= spacing) lines.Add(val);
                lines.Sort();
            }
            else if (alignment == "Right")
            {
                // Example: range 0 to 10, spacing 3 gives 10, 7, 4, 1, which sort to 1, 4, 7, 10.
                for (double val = max; val >= min - 0.0001; val -= spacing) lines.Add(val);
                lines.Sort();
            }
            else // Left
            {
                // Example: range 0 to 10, spacing 3 gives 0, 3, 6, 9; the gap left at max is not
                // filled.
                for (double val = min; val <= max + 0.0001; val += spacing) lines.Add(val);
            }
            return lines;
        }

        /// <summary>Collect V-coordinates where an arbitrary UV polygon boundary intersects the line U = currentU.</summary>
        private static List<double> CollectPlanarHits(List<List<UV>> boundaryPolygons, double currentU)
        {
            // Each polygon is treated as closed, so the edge from the last vertex back to the
            // first is tested too. Hits from all loops, including holes, are merged into one list
            // for the even-odd pairing.
            var vs = new List<double>();
            foreach (var polygon in boundaryPolygons)
            {
                int n = polygon.Count;
                for (int i = 0; i < n; i++)
                {
                    var p1 = polygon[i];
                    var p2 = polygon[(i + 1) % n];

                    double u1 = p1.U;
                    double u2 = p2.U;

                    // An edge of constant U lying on the grid line adds both its end points, so
                    // that a line running along an edge still gets an entry and an exit.
                    if (Math.Abs(u2 - u1) < 1e-7)
                    {
                        if (Math.Abs(u1 - currentU) < 1e-7)
                        {
                            vs.Add(p1.V);
                            vs.Add(p2.V);
                        }
                    }
                    else
                    {
                        double minU = Math.Min(u1, u2);
                        double maxU = Math.Max(u1, u2);

                        // The 1e-7 tolerance includes end points, so a line through a vertex is
                        // hit by both edges that meet there.
                        if (currentU >= minU - 1e-7 && currentU <= maxU + 1e-7)
                        {
                            // Linear interpolation along the edge. Example: edge (0,0) to (4,2)
                            // with currentU 1 gives f 0.25 and vIntercept 0.5.
                            double f = (currentU - u1) / (u2 - u1);
                            double vIntercept = p1.V + f * (p2.V - p1.V);
                            vs.Add(vIntercept);
                        }
                    }
                }
            }
            // Values are sorted and exact duplicates removed; the same vertex reached from two
            // edges gives one value only when the computed doubles are identical.
            return vs.OrderBy(v => v).Distinct().ToList();
        }

        /// <summary>Collect U-coordinates where an arbitrary UV polygon boundary intersects the line V = currentV.</summary>
        private static List<double> CollectPlanarHitsV(List<List<UV>> boundaryPolygons, double currentV)
        {
            // Mirror of CollectPlanarHits with U and V swapped, for purlin lines of constant V.
            var us = new List<double>();
            foreach (var polygon in boundaryPolygons)
            {
                int n = polygon.Count;
                for (int i = 0; i < n; i++)
                {
                    var p1 = polygon[i];
                    var p2 = polygon[(i + 1) % n];

                    double v1 = p1.V;
                    double v2 = p2.V;

                    if (Math.Abs(v2 - v1) < 1e-7)
                    {
                        if (Math.Abs(v1 - currentV) < 1e-7)
                        {
                            us.Add(p1.U);
                            us.Add(p2.U);
                        }
                    }
                    else
                    {
                        double minV = Math.Min(v1, v2);
                        double maxV = Math.Max(v1, v2);

                        if (currentV >= minV - 1e-7 && currentV <= maxV + 1e-7)
                        {
                            double f = (currentV - v1) / (v2 - v1);
                            double uIntercept = p1.U + f * (p2.U - p1.U);
                            us.Add(uIntercept);
                        }
                    }
                }
            }
            return us.OrderBy(u => u).Distinct().ToList();
        }

        /// <summary>Physical member — profile built in the U/normal plane, straight extrusion along axisV.</summary>
        private static Solid BuildTrussMemberSolid(
            XYZ basePt, XYZ axisU, XYZ axisV, XYZ normal,
            string profileType, double W, double H, double T, double Tf, double Tw, double L,
            ElementId materialId = null)
        {
            // Profile loops come from AQGeometryUtils.CreateProfileCurveLoops with axisU and the
            // normal as the section plane axes, so the extrusion along axisV is perpendicular to
            // the section.
            var loops = AQGeometryUtils.CreateProfileCurveLoops(profileType, basePt, axisU, normal, W, H, T, Tf, Tw, 0);
            // A profile type that yields no loops gives a null solid, which CommitDirectShape
            // counts as an error.
            if (loops == null || loops.Count == 0) return null;
            return ExtrudeWithMaterial(loops, axisV, L, materialId);
        }

        /// <summary>Physical member — profile built in the V/normal plane, straight extrusion along axisU.</summary>
        private static Solid BuildTrussMemberSolid2(
            XYZ basePt, XYZ axisU, XYZ axisV, XYZ normal,
            string profileType, double W, double H, double T, double Tf, double Tw, double L,
            ElementId materialId = null)
        {
            // Same as BuildTrussMemberSolid, but the section plane uses axisV and the extrusion
            // runs along axisU.
            var loops = AQGeometryUtils.CreateProfileCurveLoops(profileType, basePt, axisV, normal, W, H, T, Tf, Tw, 0);
            if (loops == null || loops.Count == 0) return null;
            return ExtrudeWithMaterial(loops, axisU, L, materialId);
        }

        private static Solid ExtrudeWithMaterial(
            IList<CurveLoop> loops, XYZ dir, double L, ElementId materialId)
        {
            // A valid material id is assigned through SolidOptions with no graphics style.
            // Otherwise the plain overload is used and the solid has no material.
            if (materialId != null && materialId != ElementId.InvalidElementId)
            {
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    loops, dir, L, new SolidOptions(materialId, ElementId.InvalidElementId));
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, dir, L);
        }

        /// <summary>Resolve local axes, bounding box, host solid and planar boundary polygons from a PlanarFace.</summary>
        private static void BuildPlanarContext(
            PlanarFace face,
            string referenceDirection,
            double rotationRadians,
            bool flipNormal,
            double heightMm,
            out XYZ origin,
            out XYZ axisU,
            out XYZ axisV,
            out XYZ normal,
            out double uMin,
            out double uMax,
            out double vMin,
            out double vMax,
            out Solid clippingSolid,
            out List<List<UV>> boundaryPolygons)
        {
            // All outputs are in the face's own coordinates: origin and normal come straight from
            // the PlanarFace, and every extent and polygon is measured from that origin along the
            // computed axes.
            origin = face.Origin;
            normal = face.FaceNormal.Normalize();
            var yVec = face.YVector.Normalize();

            // Compute local XY basis of the face plane based on reference direction
            var referenceVec = yVec;
            var worldZ = XYZ.BasisZ;

            // The reference direction sets which way members run before rotation. Unknown names
            // and the default keep the face's Y vector.
            switch (referenceDirection)
            {
                case "Face U":
                    referenceVec = face.XVector.Normalize();
                    break;
                case "World Horizontal":
                    {
                        // normal × Z is a horizontal line lying in the face plane. On a level face
                        // the product is almost zero, and the face Y vector is kept.
                        var projX = normal.CrossProduct(worldZ);
                        if (projX.GetLength() > 1e-6)
                        {
                            referenceVec = projX.Normalize();
                        }
                        break;
                    }
                case "World Vertical":
                    {
                        // Removing the normal component from world Z gives the steepest upslope
                        // direction in the plane. On a level face nothing remains, and the Y
                        // vector is kept.
                        var projY = worldZ - normal.DotProduct(worldZ) * normal;
                        if (projY.GetLength() > 1e-6)
                        {
                            referenceVec = projY.Normalize();
                        }
                        break;
                    }
            }

            // Apply local In-Place rotation
            var rotT = Transform.CreateRotationAtPoint(normal, rotationRadians, origin);
            // The rotation turns the reference about the face normal; axisV is the direction
            // primary members run.
            axisV = rotT.OfVector(referenceVec).Normalize();
            // With axisV as Y and normal as Z, axisU = Y × Z = X, so axisU × axisV equals the
            // normal. NormalizeLoops relies on this orientation.
            axisU = axisV.CrossProduct(normal).Normalize();

            // Resolve the UV extents by tessellating edges to preserve curves
            var pts = new List<XYZ>();
            // Tessellated points, rather than curve end points only, give the true extents of arcs
            // that bulge past their ends.
            foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
            {
                foreach (Curve curve in loop)
                {
                    pts.AddRange(curve.Tessellate());
                }
            }

            if (pts.Count > 0)
            {
                // Out parameters cannot be used inside lambdas, so the frame is copied first.
                XYZ o = origin, u = axisU, v = axisV;
                uMin = pts.Min(p => (p - o).DotProduct(u));
                uMax = pts.Max(p => (p - o).DotProduct(u));
                vMin = pts.Min(p => (p - o).DotProduct(v));
                vMax = pts.Max(p => (p - o).DotProduct(v));
            }
            else
            {
                // A face without edge points falls back to its own UV bounding box, which is in
                // the face's parameter space instead of the axisU/axisV frame.
                var bb = face.GetBoundingBox();
                uMin = bb.Min.U;
                uMax = bb.Max.U;
                vMin = bb.Min.V;
                vMax = bb.Max.V;
            }

            // Each edge loop becomes one UV polygon in the axisU/axisV frame, holes included.
            // CollectPlanarHits and CollectPlanarHitsV read these polygons.
            boundaryPolygons = new List<List<UV>>();
            foreach (CurveLoop cl in face.GetEdgesAsCurveLoops())
            {
                var polygon = new List<UV>();
                foreach (Curve curve in cl)
                {
                    var tess = curve.Tessellate();
                    // The last tessellated point of each curve is skipped, because it equals the
                    // first point of the next curve in the loop.
                    for (int i = 0; i < tess.Count - 1; i++)
                    {
                        double u = (tess[i] - origin).DotProduct(axisU);
                        double v = (tess[i] - origin).DotProduct(axisV);
                        polygon.Add(new UV(u, v));
                    }
                }
                boundaryPolygons.Add(polygon);
            }

            // Clipping slab: the face outline extruded symmetrically about the face plane,
            // padded by the member height plus 5 ft on each side.
            clippingSolid = null;
            try
            {
                // Example: height 300 mm is about 0.984 ft, so the pad is about 5.984 ft and the
                // slab about 11.97 ft thick.
                double memberHalfPad = DCQUnitUtils.MmToFeet(heightMm) + 5.0;
                double clipDepth = (memberHalfPad) * 2.0;

                XYZ extrusionDir = flipNormal ? -normal : normal;
                // Shifting the loops back by half the depth before extruding centres the slab on
                // the face plane, so members on either side of it can be clipped.
                var shiftTransform = Transform.CreateTranslation(-extrusionDir * clipDepth * 0.5);

                var workingLoops = face.GetEdgesAsCurveLoops().ToList();

                try
                {
                    // Extrusion needs correctly oriented loops, so the face's edge loops are
                    // normalized first.
                    var normLoops = NormalizeLoops(workingLoops, origin, axisU, axisV, extrusionDir);
                    var shiftedLoops = normLoops.Select(l => CurveLoop.CreateViaTransform(l, shiftTransform)).ToList();
                    clippingSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                        shiftedLoops, extrusionDir, clipDepth);
                }
                catch
                {
                    // If the face's own curves fail to extrude, the slab is rebuilt from the
                    // tessellated UV polygons as straight segments, which drops arcs and tiny
                    // gaps.
                    var rebuiltLoops = RebuildPlanarLoops(boundaryPolygons, origin, axisU, axisV);
                    var normLoops = NormalizeLoops(rebuiltLoops, origin, axisU, axisV, extrusionDir);
                    var shiftedLoops = normLoops.Select(l => CurveLoop.CreateViaTransform(l, shiftTransform)).ToList();
                    clippingSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                        shiftedLoops, extrusionDir, clipDepth);
                }
            }
            catch (Exception ex)
            {
                // If both attempts fail, clippingSolid stays null. Later members are then left
                // unclipped, because the cut needs a non-null slab.
                AQLogger.ErrorSilent("RoofTruss: clippingSolid build failed", ex);
            }
        }

        /// <summary>
        /// Maps each UV polygon back onto the face plane and cleans it. Near-duplicate points
        /// (0.005 ft or closer) and collinear vertices are removed, and the rest are joined with
        /// straight lines. Polygons that end with fewer than three points are dropped.
        /// </summary>
        private static List<CurveLoop> RebuildPlanarLoops(List<List<UV>> polygons, XYZ origin, XYZ axisU, XYZ axisV)
        {
            var result = new List<CurveLoop>();
            foreach (var polygon in polygons)
            {
                var cleanPts = new List<XYZ>();
                foreach (var u in polygon)
                {
                    XYZ pt = origin + axisU * u.U + axisV * u.V;
                    // Only the previous kept point is compared, so the 0.005 ft filter removes
                    // consecutive near-duplicates only.
                    if (cleanPts.Count == 0 || cleanPts.Last().DistanceTo(pt) > 0.005)
                    {
                        cleanPts.Add(pt);
                    }
                }
                // A closing point that repeats the first one is removed, because the loop is
                // closed by the final line below.
                if (cleanPts.Count > 0 && cleanPts.Last().DistanceTo(cleanPts.First()) <= 0.005)
                {
                    cleanPts.RemoveAt(cleanPts.Count - 1);
                }

                if (cleanPts.Count >= 3)
                {
                    bool pruned = true;
                    // Removes one vertex per pass and rescans from the start, because each removal
                    // changes the neighbours of the remaining points; it stops when a full pass
                    // removes nothing.
                    while (pruned && cleanPts.Count >= 3)
                    {
                        pruned = false;
                        for (int i = 0; i < cleanPts.Count; i++)
                        {
                            int prev = (i - 1 + cleanPts.Count) % cleanPts.Count;
                            int next = (i + 1) % cleanPts.Count;
                            XYZ d1 = (cleanPts[i] - cleanPts[prev]).Normalize();
                            XYZ d2 = (cleanPts[next] - cleanPts[i]).Normalize();
                            // Same or opposite unit directions on both sides mean the vertex lies
                            // on a straight run, or is a back-and-forth spike, and adds no corner.
                            if (d1.DistanceTo(d2) < 1e-4 || d1.DistanceTo(-d2) < 1e-4)
                            {
                                cleanPts.RemoveAt(i);
                                pruned = true;
                                break;
                            }
                        }
                    }

                    if (cleanPts.Count >= 3)
                    {
                        // Each point connects to the next, and the last connects to the first. All
                        // segments are longer than 0.005 ft, because closer points were removed
                        // above.
                        var loop = new CurveLoop();
                        for (int i = 0; i < cleanPts.Count; i++)
                        {
                            XYZ p1 = cleanPts[i];
                            XYZ p2 = cleanPts[(i + 1) % cleanPts.Count];
                            loop.Append(Line.CreateBound(p1, p2));
                        }
                        result.Add(loop);
                    }
                }
            }
            return result;
        }

        /// <summary>Ensures loops have consistent orientation relative to the extrusion direction (outer counter-clockwise, inner clockwise).</summary>
        private static List<CurveLoop> NormalizeLoops(IEnumerable<CurveLoop> loops, XYZ origin, XYZ axisU, XYZ axisV, XYZ extrusionDir)
        {
            // The loop with the largest absolute area is taken as the outer boundary; all others
            // are treated as holes.
            var loopData = loops
                .Select(l => new { Loop = l, SignedArea = SignedArea(l, origin, axisU, axisV) })
                .OrderByDescending(x => Math.Abs(x.SignedArea))
                .ToList();

            var normalized = new List<CurveLoop>();
            // dirIsRight is true when the extrusion follows axisU × axisV, the face normal, which
            // is the case when flipNormal is false.
            bool dirIsRight = extrusionDir.DotProduct(axisU.CrossProduct(axisV)) > 0;

            for (int i = 0; i < loopData.Count; i++)
            {
                var l = loopData[i];
                bool isOuter = (i == 0);
                bool isCounterClockwise = (l.SignedArea > 0);

                // Example: dirIsRight true and an outer loop with area -12 give expectedCCW false,
                // which differs from isOuter, so that loop is reversed.
                bool expectedCCW = dirIsRight ? isCounterClockwise : !isCounterClockwise;
                normalized.Add(isOuter == expectedCCW ? l.Loop : Reverse(l.Loop));
            }
            return normalized;
        }

        /// <summary>
        /// Shoelace formula in the axisU/axisV frame on tessellated points; a positive result means
        /// counter-clockwise. Example: square (0,0), (1,0), (1,1), (0,1) gives 1.
        /// </summary>
        private static double SignedArea(CurveLoop loop, XYZ origin, XYZ axisU, XYZ axisV)
        {
            var pts = new List<XYZ>();
            foreach (Curve curve in loop)
            {
                pts.AddRange(curve.Tessellate());
            }
            // Fewer than three points enclose no area. The result 0 counts as clockwise in
            // NormalizeLoops.
            if (pts.Count < 3) return 0.0;

            double area = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p1 = pts[i];
                var p2 = pts[(i + 1) % pts.Count];
                double u1 = (p1 - origin).DotProduct(axisU);
                double v1 = (p1 - origin).DotProduct(axisV);
                double u2 = (p2 - origin).DotProduct(axisU);
                double v2 = (p2 - origin).DotProduct(axisV);
                area += u1 * v2 - u2 * v1;
            }
            return area * 0.5;
        }

        private static CurveLoop Reverse(CurveLoop loop)
        {
            // Each curve is reversed and so is their order, so the new loop stays connected end to
            // start in the opposite sense.
            var reversed = loop.Select(c => c.CreateReversed()).Reverse().ToList();
            var newLoop = new CurveLoop();
            foreach (var c in reversed)
            {
                newLoop.Append(c);
            }
            return newLoop;
        }

        private static bool CommitDirectShape(Document doc, Solid solid, string faceTag)
        {
            // A null solid is reported as failure, so callers count it as an error without a
            // message.
            if (solid == null) return false;
            try
            {
                // Members are created as Generic Model DirectShapes. ApplicationId and
                // ApplicationDataId are what GetExistingIds and GetAllTrussIds match on.
                var ds = DirectShape.CreateElement(doc,
                    new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = AppId;
                ds.ApplicationDataId = faceTag;
                ds.SetShape(new List<GeometryObject> { solid });

                // The parameter is set only where the Generic Model binding exists; the
                // application data above already identifies the element.
                ds.LookupParameter(SpParamName)?.Set(faceTag);
                return true;
            }
            catch (Exception ex)
            {
                // Any creation error is logged and turned into a false return, so one bad solid
                // does not abort the whole run.
                AQLogger.ErrorSilent("RoofTruss: DirectShape commit failed", ex);
                return false;
            }
        }

        private static Level FindClosestLevel(Document doc, double zFeet)
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // With no levels, family modes get a null level and place nothing.
            if (!levels.Any()) return null;

            // Ties go to the earlier level in collector order, because OrderBy keeps the original
            // order of equal keys.
            return levels.OrderBy(x => Math.Abs(x.Elevation - zFeet)).First();
        }

        /// <summary>
        /// Roll angle about the beam axis that turns its default up vector onto worldNormal.
        /// Example: direction X and worldNormal -Y give u_actual Z, cos 0, sin 1, so the result is
        /// -π/2.
        /// </summary>
        private static double CalculateBeamRotation(XYZ direction, XYZ worldNormal)
        {
            XYZ up = XYZ.BasisZ;

            // For a vertical beam the up vector is undefined, so no roll is applied.
            if (direction.CrossProduct(up).GetLength() < 1e-5)
            {
                return 0.0;
            }

            // v_z is the horizontal vector perpendicular to the beam, and u_actual is the beam's
            // up vector in the vertical plane through its axis.
            XYZ v_z = up.CrossProduct(direction).Normalize();
            XYZ u_actual = direction.CrossProduct(v_z).Normalize();

            // Calculate signed rotation angle in the plane perpendicular to local beam direction
            double cosTheta = u_actual.DotProduct(worldNormal);
            double sinTheta = u_actual.CrossProduct(worldNormal).DotProduct(direction);
            
            // The angle is negated before it is returned; a worldNormal equal to u_actual gives 0.
            return -Math.Atan2(sinTheta, cosTheta);
        }

        /// <summary>
        /// Example: "abc-12:xyz" filters to "abc12xyz" and gives "AQB_RT_abc12xyz". Longer
        /// references keep only their final 20 alphanumerics.
        /// </summary>
        public static string FaceTag(string stableRef)
        {
            if (string.IsNullOrEmpty(stableRef)) return string.Empty;

            // Filter to alphanumerics only, keeping the final 20 chars
            string cleanRef = new string(stableRef.Where(char.IsLetterOrDigit).ToArray());
            string extracted = cleanRef.Length > 20 ? cleanRef.Substring(cleanRef.Length - 20) : cleanRef;

            return "AQB_RT_" + extracted;
        }

        /// <summary>
        /// Creates a line-based structural beam from startPt to endPt on the given level. Joins are
        /// turned off, justification, extensions and roll are set, then the tag and section sizes.
        /// The method returns true whenever no exception is thrown, even if some parameters were
        /// missing.
        /// </summary>
        private static bool PlaceFamilyFraming(Document doc, FamilySymbol symbol, Level level, XYZ startPt, XYZ endPt, XYZ worldNormal, string spTag, double startExtensionFeet, double endExtensionFeet, double widthMm, double heightMm, double thicknessMm, double offsetMm, double flangeThicknessMm = 0, double webThicknessMm = 0, double filletRadiusMm = 0)
        {
            if (symbol == null || level == null) return false;

            var line = Line.CreateBound(startPt, endPt);
            // The level hosts the instance while the line fixes its actual ends, so sloped members
            // keep their end points.
            var fi = doc.Create.NewFamilyInstance(line, symbol, level, StructuralType.Beam);

            // Disable automatic structural joins (cope/miter) at both ends for flat rafters and purlins
            StructuralFramingUtils.DisallowJoinAtEnd(fi, 0);
            StructuralFramingUtils.DisallowJoinAtEnd(fi, 1);

            // Configure Y-Z structural section justifications to decouple cross-section offset from start/end offsets
            fi.get_Parameter(BuiltInParameter.YZ_JUSTIFICATION)?.Set(0);
            fi.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(1);

            // Apply explicit start/end extension offsets (in feet)
            fi.get_Parameter(BuiltInParameter.START_EXTENSION)?.Set(startExtensionFeet);
            // Extensions are set in feet directly, because the callers pass values already
            // converted.
            fi.get_Parameter(BuiltInParameter.END_EXTENSION)?.Set(endExtensionFeet);

            // Align cross-section in-place rotation angle
            XYZ direction = (endPt - startPt).Normalize();
            // The roll is computed from the unextended direction between the two given points.
            double angle = CalculateBeamRotation(direction, worldNormal);
            // Named roll parameters are tried first, and the built-in bend direction angle is the
            // last fallback. If none is found, no roll is set.
            var rotParam = fi.LookupParameter("Cross-Section Rotation")
                           ?? fi.LookupParameter("Góc xoay")
                           ?? fi.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
            if (rotParam != null)
            {
                rotParam.Set(angle);
            }

            // Tagging makes the instance visible to GetExistingIds and smart sync; without the
            // bound parameter it is not found again.
            fi.LookupParameter(SpParamName)?.Set(spTag);

            // Length is passed as 0 so no length parameter is written; the beam's line sets its
            // length.
            SetFamilyInstanceDimensions(fi, widthMm, heightMm, thicknessMm, offsetMm, 0.0, flangeThicknessMm, webThicknessMm, filletRadiusMm);

            return true;
        }

        /// <summary>
        /// Places a point-based non-structural instance at the span midpoint on the level, turns it
        /// in plan toward the span direction, then writes the tag, the sizes and the 3D span length
        /// in millimetres.
        /// </summary>
        private static bool PlaceFamilyFaceBase(Document doc, FamilySymbol symbol, Level level, XYZ startPt, XYZ endPt, XYZ worldNormal, string spTag, double widthMm, double heightMm, double thicknessMm, double offsetMm, double flangeThicknessMm = 0, double webThicknessMm = 0, double filletRadiusMm = 0)
        {
            if (symbol == null || level == null) return false;

            // Place at the midpoint on the level and rotate about Z to align with the direction.
            XYZ direction = (endPt - startPt).Normalize();
            double len = startPt.DistanceTo(endPt);
            // The midpoint is taken on the 3D segment. The insertion point relative to the level
            // is left to the API.
            XYZ midPt = startPt + direction * (len / 2.0);

            var fi = doc.Create.NewFamilyInstance(midPt, symbol, level, StructuralType.NonStructural);

            // Only the plan angle is applied; the second term is atan2(0,1), which is 0. Example:
            // direction (0, 0.894, 0.447) gives π/2.
            double baseAngle = Math.Atan2(direction.Y, direction.X) - Math.Atan2(XYZ.BasisX.Y, XYZ.BasisX.X);
            // Angles under 1e-6 skip the rotation call.
            if (Math.Abs(baseAngle) > 1e-6)
            {
                Autodesk.Revit.DB.ElementTransformUtils.RotateElement(doc, fi.Id, Autodesk.Revit.DB.Line.CreateBound(midPt, midPt + XYZ.BasisZ), baseAngle);
            }

            fi.LookupParameter(SpParamName)?.Set(spTag);

            // The 3D length in feet is converted to millimetres here and back to feet inside
            // SetFamilyInstanceDimensions.
            SetFamilyInstanceDimensions(fi, widthMm, heightMm, thicknessMm, offsetMm, DCQUnitUtils.FeetToMm(len), flangeThicknessMm, webThicknessMm, filletRadiusMm);

            return true;
        }

        /// <summary>
        /// Writes section sizes into whichever parameters the family exposes, trying several name
        /// candidates for each size. Width, height, thickness and offset are always written, even
        /// when zero; the optional sizes only when positive.
        /// </summary>
        private static void SetFamilyInstanceDimensions(FamilyInstance inst, double widthMm, double heightMm, double thicknessMm, double offsetMm, double lengthMm = 0.0, double flangeThicknessMm = 0.0, double webThicknessMm = 0.0, double filletRadiusMm = 0.0)
        {
            if (inst == null) return;

            // Candidates are tried in array order, so the AQB_ names win over generic names when a
            // family has both.
            string[] widthNames = { "AQB_Width", "Width", "b", "Bề rộng", "Rộng", "b_Truss" };
            string[] heightNames = { "AQB_Height", "Height", "h", "Depth", "Cao", "Sâu", "h_Truss" };
            string[] thicknessNames = { "AQB_Thickness", "Thickness", "d", "t", "Độ dày", "Dày", "t_Truss" };
            string[] offsetNames = { "AQB_Offset", "Face Offset", "FaceOffset", "Offset", "Z-Offset", "Z Offset", "Cao độ", "ZOffset" };
            string[] lengthNames = { "AQB_Length", "Length", "l", "Chiều dài", "Dài", "l_Truss" };
            string[] flangeThkNames = { "AQB_FlangeThickness", "tf", "Flange Thickness", "Flange Thk", "FlangeThickness", "t_f" };
            string[] webThkNames = { "AQB_WebThickness", "tw", "Web Thickness", "WebThickness", "t_w" };
            string[] filletRadNames = { "AQB_FilletRadius", "r", "Fillet Radius", "Root Radius", "FilletRadius", "r1" };

            // Every value is converted from millimetres to feet, because Parameter.Set with a
            // double takes internal units.
            SetParameterValue(inst, widthNames, DCQUnitUtils.MmToFeet(widthMm));
            SetParameterValue(inst, heightNames, DCQUnitUtils.MmToFeet(heightMm));
            SetParameterValue(inst, thicknessNames, DCQUnitUtils.MmToFeet(thicknessMm));
            SetParameterValue(inst, offsetNames, DCQUnitUtils.MmToFeet(offsetMm));

            // A zero flange thickness leaves any flange parameter at the family's own value.
            if (flangeThicknessMm > 0.0)
                SetParameterValue(inst, flangeThkNames, DCQUnitUtils.MmToFeet(flangeThicknessMm));

            if (webThicknessMm > 0.0)
                SetParameterValue(inst, webThkNames, DCQUnitUtils.MmToFeet(webThicknessMm));

            if (filletRadiusMm > 0.0)
                SetParameterValue(inst, filletRadNames, DCQUnitUtils.MmToFeet(filletRadiusMm));

            // Length is written only by the FaceBase path; FamilyFraming passes 0 here.
            if (lengthMm > 0.0)
            {
                SetParameterValue(inst, lengthNames, DCQUnitUtils.MmToFeet(lengthMm));
            }
        }

        /// <summary>
        /// Writes the value to the first candidate that exists and is not read-only, then stops, so
        /// later synonyms stay untouched.
        /// </summary>
        private static void SetParameterValue(FamilyInstance inst, string[] paramNames, double valueFeet)
        {
            foreach (var name in paramNames)
            {
                var p = inst.LookupParameter(name);
                // A read-only match, such as a parameter driven by a formula, is skipped and the
                // next name is tried.
                if (p != null && !p.IsReadOnly)
                {
                    p.Set(valueFeet);
                    break;
                }
            }
        }
    }
}

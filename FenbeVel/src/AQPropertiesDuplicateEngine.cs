/*
 * Duplicates the element types of selected instances in a Revit document, reassigns those
 * instances to the copies and edits the copies in one transaction, checking each value after it is
 * written. Execute first validates every target outside any transaction, capturing the instance
 * parameter values it expects to change, and groups targets by their current type. Inside the
 * transaction each group gets one new type, which receives type scalar, compound layer and family
 * material edits, an optional generated Type Mark and an optional rule-based name. Material Marks
 * are then written, and the transaction is rolled back for a preview or committed otherwise. Any
 * exception rolls everything back and clears the result's counters and read-back lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Stateless engine; all working data lives in locals of Execute and in the result object it
    /// returns.
    /// </summary>
    public static class AQPropertiesDuplicateEngine
    {
        /// <summary>
        /// Returns a result rather than throwing: validation failures set Error with
        /// TransactionOutcome "ReadOnly", and exceptions inside the transaction set it to "Failed".
        /// </summary>
        public static AQPropertiesDuplicateResult Execute(Document doc, AQPropertiesDuplicateRequest request)
        {
            var result = new AQPropertiesDuplicateResult();
            // Requires a document that is not already modifiable, because this method starts its
            // own Transaction. The creation GUID must match case-insensitively so a request built
            // against one document cannot run on another.
            if (doc == null || request == null || doc.IsModifiable
                || request.Targets == null || request.TypeChanges == null || request.LayerChanges == null
                || request.MaterialMarkChanges == null || request.FamilyMaterialChanges == null
                || string.IsNullOrWhiteSpace(request.ExpectedDocumentCreationGuid)
                || !string.Equals(doc.CreationGUID.ToString(), request.ExpectedDocumentCreationGuid, StringComparison.OrdinalIgnoreCase))
            { result.Error = "Document, transaction or GUID mismatch."; return result; }
            // unique rejects a second target with the same element id. group maps each source type
            // id to the instances that will share one duplicated type.
            var unique = new HashSet<long>();
            var group = new Dictionary<long, List<(Element Element, AQPropertiesDuplicateTarget Change, AQPropertiesDuplicateRow Row, Dictionary<string,string> BeforeValues)>>();
            foreach (var change in request.Targets)
            {
                // A row is added for every target, including null ones (id 0), so result.Targets
                // lines up with request.Targets.
                var row = new AQPropertiesDuplicateRow { ElementIdValue = change?.ElementIdValue ?? 0L };
                result.Targets.Add(row);
                if (change == null || !unique.Add(change.ElementIdValue)) { row.Reason = "Null or repeated target."; result.Skipped++; continue; }
                // Ids of zero or below are never looked up and are reported as a missing instance.
                // Element types are rejected because only instances can be reassigned.
                var element = change.ElementIdValue > 0 ? doc.GetElement(new ElementId(change.ElementIdValue)) : null;
                if (element == null || element is ElementType) { row.Reason = "Instance missing."; result.Skipped++; continue; }
                var typeId = element.GetTypeId();
                var type = doc.GetElement(typeId) as ElementType;
                row.SourceTypeIdValue = typeId.Value; row.ReadBackTypeIdValue = typeId.Value;
                // Conflict when the live type id differs from the expected one, or when an
                // expected name is given and differs ordinally. A null ExpectedSourceName skips
                // the name check.
                if (type == null || typeId.Value != change.ExpectedSourceTypeIdValue || (change.ExpectedSourceName != null && !string.Equals(type.Name, change.ExpectedSourceName, StringComparison.Ordinal)))
                { row.Status = "Conflict"; row.Reason = "Source type changed."; result.Skipped++; continue; }
                if (change.InstanceChanges == null) { row.Reason = "Instance changes are null."; result.Skipped++; continue; }
                // Before values are read here, before any write, so the expected-before check in
                // ApplyScalarChanges compares against the state the request was built on.
                Dictionary<string,string> beforeValues; try { beforeValues = CaptureInstanceBefore(element, change.InstanceChanges); } catch(InvalidOperationException ex){ row.Status="Conflict"; row.Reason=ex.Message; result.Skipped++; continue; }
                if (!group.TryGetValue(typeId.Value, out var members)) group[typeId.Value] = members = new List<(Element, AQPropertiesDuplicateTarget, AQPropertiesDuplicateRow, Dictionary<string,string>)>();
                members.Add((element, change, row, beforeValues));
            }
            // One bad target aborts the whole batch without opening a transaction. Nothing is
            // partially applied.
            if (result.Skipped > 0) { result.Error = "Duplicate batch has invalid targets."; result.TransactionOutcome = "ReadOnly"; return result; }
            // No targets at all is not an error, but Success stays false because no type is
            // created.
            if (group.Count == 0) { result.TransactionOutcome = "ReadOnly"; return result; }
            // Layer, type-scalar and family-material edits may only point at source types present
            // in group. Scalar edits with source id 0 are exempt.
            try { ValidateLayerTargets(request.LayerChanges, group.Keys); ValidateTypeChangeTargets(request.TypeChanges, group.Keys); if (request.FamilyMaterialChanges.Any(x=>x==null||!group.ContainsKey(x.ExpectedTypeIdValue)||string.IsNullOrWhiteSpace(x.ParameterName))) throw new InvalidOperationException("Family material target outside selection or missing parameter."); }
            catch(InvalidOperationException ex){ result.Error=ex.Message; result.TransactionOutcome="ReadOnly"; return result; }
            // Collects the types used by any instance, plus the selected source types. This set
            // limits which existing Type Marks count as taken when numbering.
            var allTypeIds = new HashSet<ElementId>();
            foreach (Element existing in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            { ElementId tid = existing.GetTypeId(); if (tid != ElementId.InvalidElementId) allTypeIds.Add(tid); }
            foreach (long id in group.Keys) allTypeIds.Add(new ElementId(id));
            // Long-id copy of the same set, passed to ClearUnusedDuplicateMarks. New types are
            // added to it below.
            var transactionTypeIds = new HashSet<long>(allTypeIds.Select(id => id.Value));
            // Cache of taken mark numbers per prefix, keyed case-insensitively, so "D-" and "d-"
            // share one scan.
            var createdGroups = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            using (var transaction = new Transaction(doc, "FenbeVel Duplicate Properties Types"))
            {
                try
                {
                    if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction did not start.");
                    foreach (var pair in group)
                    {
                        // Every instance in a group shares one new type, so its desired name, Type
                        // Mark policy and naming rule must agree. The first entry is the
                        // reference.
                        var source = doc.GetElement(new ElementId(pair.Key)) as ElementType;
                        string desired = pair.Value[0].Change.DesiredName;
                        if (pair.Value.Any(x => !string.Equals(x.Change.DesiredName, desired, StringComparison.Ordinal))) throw new InvalidOperationException("Inconsistent desired names for one source type.");
                        if (pair.Value.Any(x => x.Change.AutoTypeMark != pair.Value[0].Change.AutoTypeMark || !string.Equals(x.Change.TypeMarkPrefix, pair.Value[0].Change.TypeMarkPrefix, StringComparison.Ordinal))) throw new InvalidOperationException("Inconsistent Type Mark policy for one source type.");
                        var rule=pair.Value[0].Change.Rule; if(pair.Value.Any(x=>!SameRule(x.Change.Rule,rule))) throw new InvalidOperationException("Inconsistent naming rule for one source type.");
                        // A blank desired name falls back to the source type's own name.
                        string source_name = string.IsNullOrWhiteSpace(desired) ? source.Name : desired;
                        var familyInstance=source as FamilySymbol;
                        // Name clashes are checked against the sibling symbols of the same family
                        // for family types, or against all types of the same class otherwise,
                        // case-insensitively.
                        var existingNames=new HashSet<string>((familyInstance!=null&&familyInstance.Family!=null?familyInstance.Family.GetFamilySymbolIds().Select(id=>doc.GetElement(id) as ElementType).Where(x=>x!=null):new FilteredElementCollector(doc).OfClass(source.GetType()).Cast<ElementType>()).Select(x=>x.Name),StringComparer.OrdinalIgnoreCase);
                        // Appends an increasing suffix until free. Example: "Wall A" and "Wall A
                        // 1" taken gives "Wall A 2".
                        string desiredName=source_name; int suffix=1; while(existingNames.Contains(desiredName)) desiredName=source_name+" "+(suffix++).ToString();
                        ElementType newType = source.Duplicate(desiredName);
                        // Type edits read their before value from the source type and write to the
                        // copy. Ones with source id 0 apply to every group. The first instance's
                        // id is recorded as the element id.
                        ApplyScalarChanges(newType, source, request.TypeChanges.Where(x=>x.ExpectedSourceTypeIdValue==0||x.ExpectedSourceTypeIdValue==source.Id.Value).ToList(), result, true, pair.Value[0].Element.Id.Value);
                        ApplyLayers(newType, source, request.LayerChanges.Where(x=>x.ExpectedTypeIdValue==source.Id.Value).ToList(), result);
                        ApplyFamilyMaterials(newType, source, request.FamilyMaterialChanges.Where(x=>x.ExpectedTypeIdValue==source.Id.Value).ToList(), result);
                        // If AutoTypeMark is off, new_mark stays the mark the duplicate inherited,
                        // and that is what the rows report.
                        string source_mark = source.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? "";
                        string new_mark = newType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? "";
                        if (pair.Value[0].Change.AutoTypeMark)
                        {
                            string prefix = pair.Value[0].Change.TypeMarkPrefix;
                            if (string.IsNullOrWhiteSpace(prefix)) throw new InvalidOperationException("Missing Type Mark prefix.");
                            if (!createdGroups.TryGetValue(prefix, out HashSet<int> used))
                            {
                                used = new HashSet<int>();
                                // Only marks of types in allTypeIds count. A mark is taken when it
                                // starts with the prefix and the rest parses as an integer.
                                // Example: prefix "D-", marks "D-01" and "D-03" give {1, 3}.
                                foreach (ElementType existing in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>())
                                    if (allTypeIds.Contains(existing.Id))
                                    { string existing_mark = existing.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? ""; int number; if (existing_mark.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(existing_mark.Substring(prefix.Length), out number)) used.Add(number); }
                                createdGroups[prefix] = used;
                            }
                            int freeNumber = AQPropertiesTypeMarkPolicy.NextFreeNumber(used);
                            // Two-digit padding: 5 becomes "D-05", while 123 stays "D-123".
                            new_mark = prefix + freeNumber.ToString("00");
                            // The mark must be writable, Set must succeed, and the read-back must
                            // equal the written text exactly.
                            var markParam = newType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK); if (markParam == null || markParam.IsReadOnly || !markParam.Set(new_mark) || !string.Equals(markParam.AsString(), new_mark, StringComparison.Ordinal)) throw new InvalidOperationException("New Type Mark read-back mismatch.");
                            var host = pair.Value[0].Element;
                            // Doors and Windows are matched by built-in category, so a localized
                            // session gives the same result.
                            if (host.Category?.Id.Value == (long)BuiltInCategory.OST_Doors || host.Category?.Id.Value == (long)BuiltInCategory.OST_Windows)
                            {
                                // The type parameter is tried first, then the host instance's. The
                                // prefix loses trailing hyphens, so "D-" writes "D". A missing
                                // parameter is silently skipped by SetSymbol.
                                SetSymbol(newType.LookupParameter("建具 種類") ?? host.LookupParameter("建具 種類"), prefix.TrimEnd('-'));
                                SetSymbol(newType.LookupParameter("建具 番号") ?? host.LookupParameter("建具 番号"), freeNumber.ToString("00"));
                            }
                        }
                        result.CreatedTypes++;
                        // Each instance is reassigned and re-fetched. Its type is confirmed before
                        // instance edits run on the refreshed element.
                        foreach ((Element element, AQPropertiesDuplicateTarget change, AQPropertiesDuplicateRow row, Dictionary<string,string> beforeValues) in pair.Value)
                        {
                            element.ChangeTypeId(newType.Id);
                            Element refreshed = doc.GetElement(element.Id);
                            long refreshedType = refreshed?.GetTypeId().Value ?? 0L;
                            if (refreshedType != newType.Id.Value) throw new InvalidOperationException("Assignment read-back mismatch.");
                            // Source and target are the same element here. The before value comes
                            // from the snapshot, not from a re-read.
                            ApplyScalarChanges(refreshed, refreshed, change.InstanceChanges, result, false, element.Id.Value, beforeValues);
                            // Every row in the group reports the same new type, name and marks.
                            row.NewTypeIdValue = newType.Id.Value; row.ReadBackTypeIdValue = refreshedType; row.NewTypeName = newType.Name; row.SourceTypeMark = source_mark; row.ReadBackTypeMark = new_mark; row.Status = "Applied"; result.AssignedInstances++;
                        }
                        // Registering the new type lets later groups, mark clearing and name
                        // eviction see it as in use.
                        transactionTypeIds.Add(newType.Id.Value);
                        allTypeIds.Add(newType.Id);
                        if (pair.Value[0].Change.AutoTypeMark) AQPropertiesApplyEngine.ClearUnusedDuplicateMarks(doc, newType, new_mark, transactionTypeIds, result.ClearedUnusedTypeIds);
                        // Rule naming runs after reassignment, so the name is built from the
                        // instance as it now stands with the new type.
                        if (rule != null && rule.AutoMode)
                        {
                            var currentElement = doc.GetElement(pair.Value[0].Element.Id);
                            // The rule's category name must match the element's displayed category
                            // name, case-insensitively.
                            if (currentElement == null || !string.Equals(rule.CategoryName, currentElement.Category?.Name, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Rule category mismatch.");
                            string naming_name = AQPropertiesNaming.ComposeTypeName(AQPropertiesAnalyzeEngine.BuildRuleName(currentElement, rule, doc), rule.NameSuffix);
                            if (!string.IsNullOrWhiteSpace(naming_name))
                            {
                                // Runs before the rename, with allTypeIds now including the new
                                // type.
                                AQPropertiesApplyEngine.EvictUnusedNameHolder(doc, newType, naming_name, allTypeIds);
                                // Renames only when the name differs, then confirms the name
                                // really changed.
                                if (!string.Equals(newType.Name, naming_name, StringComparison.Ordinal)) newType.Name = naming_name;
                                if (!string.Equals(newType.Name, naming_name, StringComparison.Ordinal)) throw new InvalidOperationException("Rule rename read-back mismatch.");
                                // Rows were filled with the pre-rename name above and are
                                // refreshed here.
                                foreach ((_, _, AQPropertiesDuplicateRow row, _) in pair.Value) row.NewTypeName = newType.Name;
                            }
                        }
                    }
                    // Material Mark edits are not tied to any group and run once, inside the same
                    // transaction, so they share its rollback.
                    ApplyMaterialMarks(doc, request.MaterialMarkChanges, result.Materials);
                    if (request.PreviewOnly)
                    {
                        // A preview keeps the read-back rows and counters, but the created ids no
                        // longer exist after rollback, so they are zeroed.
                        if (transaction.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Rollback failed.");
                        result.TransactionOutcome = "RolledBack";
                        foreach (AQPropertiesDuplicateRow previewRow in result.Targets) previewRow.NewTypeIdValue = 0L;
                    }
                    else
                    {
                        if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Commit failed.");
                        result.TransactionOutcome = "Committed";
                    }
                }
                catch (Exception ex)
                {
                    // Rolls back only if the transaction is still open. A failed Commit or
                    // RollBack may already have ended it.
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    result.Error = ex.Message;
                    result.TransactionOutcome = "Failed";
                    // Resets everything reported from inside the transaction so the result never
                    // describes changes that were undone.
                    result.AssignedInstances = result.CreatedTypes = 0;
                    result.ClearedUnusedTypeIds.Clear();
                    result.Scalars.Clear(); result.LayerReadBack.Clear(); result.Materials.Clear(); result.FamilyMaterials.Clear();
                    foreach (AQPropertiesDuplicateRow row in result.Targets)
                    {
                        row.NewTypeIdValue = 0L;
                        // Rows return to the source type id, and only rows already marked Applied
                        // are relabelled Failed.
                        row.ReadBackTypeIdValue = row.SourceTypeIdValue;
                        if (row.Status == "Applied") { row.Status = "Failed"; row.Reason = ex.Message; }
                    }
                }
            }
            // Success needs an empty Error plus at least one created type and one assigned
            // instance. A rolled-back preview with no error also counts.
            result.Success = result.Error.Length == 0 && result.CreatedTypes > 0 && result.AssignedInstances > 0;
            return result;
        }
        /// <summary>
        /// Two null rules are equal, and a single null is not. Otherwise six fields are compared
        /// ordinally.
        /// </summary>
        private static bool SameRule(AQPropertiesRuleSnapshot left, AQPropertiesRuleSnapshot right){ if(left==null||right==null)return object.ReferenceEquals(left,right); return left.AutoMode==right.AutoMode&&string.Equals(left.CategoryName,right.CategoryName,StringComparison.Ordinal)&&string.Equals(left.Originator,right.Originator,StringComparison.Ordinal)&&string.Equals(left.CategoryCode,right.CategoryCode,StringComparison.Ordinal)&&string.Equals(left.Tokens,right.Tokens,StringComparison.Ordinal)&&string.Equals(left.Separator,right.Separator,StringComparison.Ordinal);}
        /// <summary>
        /// Both types must be family symbols. Each named ElementId parameter is read on the source
        /// and written on the copy, once per parameter id. The write is skipped if the value
        /// already matches, and the result is always re-read.
        /// </summary>
        private static void ApplyFamilyMaterials(ElementType newType, ElementType source, List<AQPropertiesFamilyMaterialChange> changes, AQPropertiesDuplicateResult result)
        { if (changes.Count==0)return; if(!(newType is FamilySymbol) || !(source is FamilySymbol))throw new InvalidOperationException("Family material change requires a family symbol."); var parameters=new HashSet<long>(); foreach(var change in changes){var from=source.LookupParameter(change.ParameterName);var to=newType.LookupParameter(change.ParameterName);if(from==null||from.StorageType!=StorageType.ElementId||to==null||to.IsReadOnly||to.StorageType!=StorageType.ElementId||!parameters.Add(to.Id.Value))throw new InvalidOperationException("Writable family material parameter missing or repeated.");long before=from.AsElementId().Value;if(before!=change.ExpectedBeforeMaterialIdValue)throw new InvalidOperationException("Expected-before family material mismatch.");if(!(newType.Document.GetElement(new ElementId(change.MaterialIdValue)) is Material))throw new InvalidOperationException("Requested family material missing.");if(to.AsElementId().Value!=change.MaterialIdValue&&!to.Set(new ElementId(change.MaterialIdValue)))throw new InvalidOperationException("Family material Parameter.Set returned false.");long readback=to.AsElementId().Value;if(readback!=change.MaterialIdValue)throw new InvalidOperationException("Family material read-back mismatch.");result.FamilyMaterials.Add(new AQPropertiesFamilyMaterialRow{TypeIdValue=newType.Id.Value,ParameterName=change.ParameterName,BeforeMaterialIdValue=before,ReadBackMaterialIdValue=readback});}}
        /// <summary>
        /// Prefers a parameter named "Mark" and falls back to the built-in mark. A null requested
        /// Mark means the empty string. A null ExpectedBeforeMark skips the before check. Each
        /// material id may appear only once.
        /// </summary>
        internal static void ApplyMaterialMarks(Document doc, List<AQPropertiesMaterialMarkChange> changes, List<AQPropertiesMaterialRow> rows)
        { var seen = new HashSet<long>(); foreach (var change in changes) { if (change == null || !seen.Add(change.MaterialIdValue)) throw new InvalidOperationException("Null or repeated material mark target."); var material = change.MaterialIdValue > 0 ? doc.GetElement(new ElementId(change.MaterialIdValue)) as Material : null; Parameter parameter = material?.LookupParameter("Mark") ?? material?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String) throw new InvalidOperationException("Writable material Mark missing."); string before = parameter.AsString() ?? ""; if (change.ExpectedBeforeMark != null && !string.Equals(before, change.ExpectedBeforeMark, StringComparison.Ordinal)) throw new InvalidOperationException("Expected-before material Mark mismatch."); if (!string.Equals(before, change.Mark ?? "", StringComparison.Ordinal) && !parameter.Set(change.Mark ?? "")) throw new InvalidOperationException("Material Mark Set failed."); if (!string.Equals(parameter.AsString() ?? "", change.Mark ?? "", StringComparison.Ordinal)) throw new InvalidOperationException("Material Mark read-back mismatch."); int typeUsage=AQPropertiesMaterialsEngine.CountTypesUsingMaterial(doc,material.Id);rows.Add(new AQPropertiesMaterialRow{MaterialIdValue=material.Id.Value,BeforeMark=before,ReadBackMark=parameter.AsString() ?? "",TypesUsingMaterial=typeUsage,Status="Applied"}); } }
        /// <summary>
        /// Runs outside any transaction. Only writable string, integer or double parameters are
        /// accepted, and a repeated parameter name throws, which Execute turns into a Conflict row.
        /// </summary>
        private static Dictionary<string,string> CaptureInstanceBefore(Element element, List<AQPropertiesDuplicateScalarChange> changes)
        { var values=new Dictionary<string,string>(StringComparer.Ordinal); foreach(var change in changes){if(change==null||string.IsNullOrWhiteSpace(change.ParameterName)||values.ContainsKey(change.ParameterName))throw new InvalidOperationException("Invalid or repeated instance parameter.");var parameter=element.LookupParameter(change.ParameterName);if(parameter==null||parameter.IsReadOnly||(parameter.StorageType!=StorageType.String&&parameter.StorageType!=StorageType.Integer&&parameter.StorageType!=StorageType.Double))throw new InvalidOperationException("Writable instance scalar parameter missing.");string before=AQPropertiesParametersEngine.RawValueOf(parameter);if(change.ExpectedBeforeRaw!=null&&!string.Equals(before,change.ExpectedBeforeRaw,StringComparison.Ordinal))throw new InvalidOperationException("Expected-before scalar mismatch.");values.Add(change.ParameterName,before);}return values;}
        /// <summary>
        /// Every layer change must name a selected source type. A null change throws as well.
        /// </summary>
        internal static void ValidateLayerTargets(List<AQPropertiesLayerChange> changes, IEnumerable<long> selectedSourceTypes) { var selected=new HashSet<long>(selectedSourceTypes); foreach(var change in changes) if(change==null||!selected.Contains(change.ExpectedTypeIdValue)) throw new InvalidOperationException("Layer target type outside selection."); }
        /// <summary>
        /// Source id 0 means "any selected type" and is let through.
        /// </summary>
        private static void ValidateTypeChangeTargets(List<AQPropertiesDuplicateScalarChange> changes, IEnumerable<long> selectedSourceTypes) { var selected=new HashSet<long>(selectedSourceTypes); foreach(var change in changes) if(change==null||change.ExpectedSourceTypeIdValue!=0L&&!selected.Contains(change.ExpectedSourceTypeIdValue)) throw new InvalidOperationException("Type scalar target outside selection."); }
        private static void ApplyLayers(ElementType newType, ElementType source, List<AQPropertiesLayerChange> changes, AQPropertiesDuplicateResult result)
        {
            // An empty list means nothing to do, even for types without a compound structure.
            if (changes.Count == 0) return;
            // Only host types (walls, floors and the like) carry a compound structure.
            var target = newType as HostObjAttributes; var copy = source as HostObjAttributes; if (target == null || copy == null) throw new InvalidOperationException("Compound structure unavailable for duplicated type.");
            var original = copy.GetCompoundStructure()?.GetLayers(); var duplicateStructure = target.GetCompoundStructure(); var layers = duplicateStructure?.GetLayers(); if (original == null || layers == null) throw new InvalidOperationException("Compound layers missing.");
            var seen = new HashSet<int>();
            foreach (var change in changes)
            {
                // The expected layer count must match the source, the copy must have the same
                // count, and each index may be edited once.
                if (change == null || change.ExpectedTypeIdValue != source.Id.Value || change.ExpectedLayerCount != original.Count || layers.Count != original.Count || change.LayerIndex < 0 || change.LayerIndex >= layers.Count || !seen.Add(change.LayerIndex)) throw new InvalidOperationException("Layer target/count/index mismatch.");
                // Widths are in feet internally, and 304.8 converts to millimetres. Example: 0.5
                // ft is 152.4 mm, with a 0.001 mm tolerance.
                var oldLayer = original[change.LayerIndex]; if (oldLayer.MaterialId.Value != change.ExpectedMaterialIdValue || (change.ExpectedThicknessMm.HasValue && Math.Abs(oldLayer.Width * 304.8 - change.ExpectedThicknessMm.Value) > 0.001)) throw new InvalidOperationException("Expected-before layer mismatch.");
                if (change.ThicknessMm.HasValue) { if (!double.IsFinite(change.ThicknessMm.Value) || change.ThicknessMm.Value < 0) throw new InvalidOperationException("Invalid layer thickness."); }
                // InvalidElementId is allowed and clears the layer material. Any other id must be
                // a Material.
                if (change.MaterialIdValue.HasValue && change.MaterialIdValue.Value != ElementId.InvalidElementId.Value && !(newType.Document.GetElement(new ElementId(change.MaterialIdValue.Value)) is Material)) throw new InvalidOperationException("Requested layer material missing.");
                var layer = layers[change.LayerIndex]; if (change.MaterialIdValue.HasValue) layer.MaterialId = new ElementId(change.MaterialIdValue.Value); if (change.ThicknessMm.HasValue) layer.Width = change.ThicknessMm.Value / 304.8;
                result.LayerReadBack.Add(new AQPropertiesLayerRow { TypeIdValue = newType.Id.Value, LayerIndex = change.LayerIndex, BeforeMaterialIdValue = oldLayer.MaterialId.Value, BeforeThicknessMm = oldLayer.Width * 304.8 });
            }
            // Edits are made on the copied layer list and take effect only after both sets.
            duplicateStructure.SetLayers(layers); target.SetCompoundStructure(duplicateStructure);
            var refreshed = target.GetCompoundStructure().GetLayers();
            // Read-back re-reads the copy's structure and checks every requested field against it.
            foreach (var row in result.LayerReadBack.Where(x=>x.TypeIdValue==newType.Id.Value))
            {
                // First is unambiguous because seen allowed each index only once.
                var change = changes.First(x=>x.LayerIndex==row.LayerIndex); var layer=refreshed[row.LayerIndex];
                row.ReadBackMaterialIdValue=layer.MaterialId.Value;row.ReadBackThicknessMm=layer.Width*304.8;
                if((change.MaterialIdValue.HasValue&&row.ReadBackMaterialIdValue!=change.MaterialIdValue.Value)||(change.ThicknessMm.HasValue&&Math.Abs(row.ReadBackThicknessMm-change.ThicknessMm.Value)>0.001))throw new InvalidOperationException("Duplicate layer read-back mismatch.");
                row.Status="Applied";
            }
        }
        /// <summary>
        /// With beforeValues null, the before value is read from source. That is the type path,
        /// where source is the original type and target is the copy.
        /// </summary>
        private static void ApplyScalarChanges(Element target, Element source, List<AQPropertiesDuplicateScalarChange> changes, AQPropertiesDuplicateResult result, bool isType, long elementId, Dictionary<string,string> beforeValues = null)
        {
            if (changes == null) throw new InvalidOperationException("Scalar changes are null.");
            var handled = new HashSet<string>(StringComparer.Ordinal);
            foreach (var change in changes)
            {
                if (change == null || string.IsNullOrWhiteSpace(change.ParameterName) || !handled.Add(change.ParameterName)) throw new InvalidOperationException("Invalid or repeated scalar parameter.");
                var from = source.LookupParameter(change.ParameterName); var to = target?.LookupParameter(change.ParameterName);
                // Both sides need the same storage type, and only string, integer and double are
                // handled.
                if (from == null || to == null || to.IsReadOnly || from.StorageType != to.StorageType || (to.StorageType != StorageType.String && to.StorageType != StorageType.Integer && to.StorageType != StorageType.Double)) throw new InvalidOperationException("Writable scalar parameter missing on duplicate target.");
                string before = beforeValues == null ? AQPropertiesParametersEngine.RawValueOf(from) : beforeValues[change.ParameterName];
                if (change.ExpectedBeforeRaw != null && !string.Equals(before, change.ExpectedBeforeRaw, StringComparison.Ordinal)) throw new InvalidOperationException("Expected-before scalar mismatch.");
                // The text is validated against the target parameter before any write.
                string parseError; if (!AQPropertiesParametersEngine.TryParseValue(to, change.Value, out parseError)) throw new InvalidOperationException(parseError);
                string wanted = change.Value ?? "";
                if (!AQPropertiesParametersEngine.SetValue(to, wanted)) throw new InvalidOperationException("Parameter.Set returned false.");
                string after = AQPropertiesParametersEngine.RawValueOf(to);
                // Compares parsed values rather than raw strings, so formatting differences still
                // match.
                if (!ScalarMatches(to, wanted)) throw new InvalidOperationException("Scalar read-back mismatch.");
                result.Scalars.Add(new AQPropertiesDuplicateScalarReadBack { ElementIdValue=elementId, ParameterName=change.ParameterName, IsTypeParameter=isType, BeforeRaw=before, ReadBackRaw=after });
            }
        }
        private static bool ScalarMatches(Parameter parameter, string wanted)
        {
            // Null string values count as empty.
            if (parameter.StorageType == StorageType.String) return string.Equals(parameter.AsString() ?? "", wanted, StringComparison.Ordinal);
            if (parameter.StorageType == StorageType.Integer)
            {
                // Invariant culture is tried first and current culture second. Text that parses in
                // neither is a mismatch.
                if (!int.TryParse(wanted, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wanted_integer)) return int.TryParse(wanted, NumberStyles.Integer, CultureInfo.CurrentCulture, out wanted_integer) && parameter.AsInteger() == wanted_integer;
                return parameter.AsInteger() == wanted_integer;
            }
            if (!double.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) double.TryParse(wanted, NumberStyles.Float, CultureInfo.CurrentCulture, out number);
            // The wanted number is converted to internal units using the parameter's unit, or used
            // as is if that throws. Tolerance is relative: 1000 allows 1e-6.
            double expected; try { expected=UnitUtils.ConvertToInternalUnits(number,parameter.GetUnitTypeId()); }catch{expected=number;} return Math.Abs(parameter.AsDouble()-expected)<=1e-9*Math.Max(1,Math.Abs(expected));
        }
        /// <summary>
        /// Skips parameters that are absent, read-only or not strings. Writes only when the text
        /// differs, and throws only if Set reports failure.
        /// </summary>
        private static void SetSymbol(Parameter p, string value) { if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String && !string.Equals(p.AsString(), value, StringComparison.Ordinal) && !p.Set(value)) throw new InvalidOperationException("Could not synchronize new type symbol."); }
    }
}

/*
 * Applies a batch of property edits to Revit elements: scalar parameter values, manual and
 * auto-numbered Type Marks, material marks, compound layer materials and widths, family material
 * parameters, and type renames. Execute first checks every input against the live document while
 * read-only, queues scalar writes with result rows, and then opens a single transaction. Inside it
 * the helpers run in a fixed order, and the transaction is rolled back for a preview or committed
 * otherwise. Any exception from a helper rolls everything back and resets the rows. The rename
 * helpers share eviction and mark-clearing logic, and the type-mark step runs before the renames
 * so that their `{TypeMark}` placeholders read the freshly assigned marks.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel;

public static class AQPropertiesApplyEngine
{
    /// <summary>
    /// Returns an error result with no write whenever validation fails. On success,
    /// TransactionOutcome is "Committed" or "RolledBack" (preview), and rows carry before and
    /// read-back values.
    /// </summary>
    public static AQPropertiesApplyResult Execute(Document doc, AQPropertiesApplyRequest request)
    {
        var result = new AQPropertiesApplyResult();
        // Scalar writes queued during validation and replayed inside the transaction, each paired
        // with the result row that receives its read-back.
        var writes = new List<(Parameter parameter, AQPropertiesParameterTargetResult row)>();
        // Keys are (owner element id, parameter id). Type parameters share one owner across
        // instances, so several instances can map to the same key.
        var writeKeys = new HashSet<(long owner, long parameter)>();
        var writeValues = new Dictionary<(long owner, long parameter), (string requested, string expected)>();
        // IsModifiable must be false, meaning no transaction is already open, because this method
        // starts its own. The creation GUID comparison ignores case and rejects a request built
        // against a different document.
        if (doc == null || request == null || doc.IsModifiable || request.Targets == null || request.Changes == null
            || request.MaterialMarkChanges == null || request.LayerChanges == null || request.TypeMarkChanges == null
            || request.RenameChanges == null || request.RuleRenameChanges == null || request.FamilyMaterialChanges == null
            || string.IsNullOrWhiteSpace(request.ExpectedDocumentCreationGuid)
            || !string.Equals(doc.CreationGUID.ToString(), request.ExpectedDocumentCreationGuid, StringComparison.OrdinalIgnoreCase))
        {
            result.Error = "Document, transaction or GUID mismatch.";
            return result;
        }
        var elements = new List<Element>();
        var seenElements = new HashSet<long>();
        foreach (var target in request.Targets)
        {
            // Each target must be a positive id and appear once. seenElements is reused later to
            // check that rule renames point at selected elements.
            if (target == null || target.ElementIdValue <= 0 || !seenElements.Add(target.ElementIdValue)) { result.Error = "Missing or repeated instance target."; return result; }
            var element = doc.GetElement(new ElementId(target.ElementIdValue));
            // Rejects type elements and any instance whose current type differs from the one
            // recorded in the request, so edits never land on a type the caller did not see.
            if (element == null || element is ElementType || element.GetTypeId().Value != target.ExpectedTypeIdValue)
            { result.Error = "Instance or source type changed."; return result; }
            elements.Add(element);
        }
        // At least one element and at least one non-empty change list are required; otherwise
        // nothing is opened or written.
        if (elements.Count == 0 || (request.Changes.Count == 0 && request.MaterialMarkChanges.Count == 0 && request.LayerChanges.Count == 0
            && request.TypeMarkChanges.Count == 0 && request.RenameChanges.Count == 0 && request.RuleRenameChanges.Count == 0 && request.FamilyMaterialChanges.Count == 0))
        { result.Error = "No targets or changes."; result.TransactionOutcome = "ReadOnly"; return result; }
        // Checks the layer edits against the distinct type ids of the selection; an
        // InvalidOperationException becomes a read-only error.
        try { AQPropertiesDuplicateEngine.ValidateLayerTargets(request.LayerChanges, elements.Select(x => x.GetTypeId().Value).Distinct()); }
        catch (InvalidOperationException ex) { result.Error = ex.Message; result.TransactionOutcome = "ReadOnly"; return result; }
        var selectedTypes = new HashSet<long>(elements.Select(x => x.GetTypeId().Value));
        // Renumbering needs exactly one auto TypeMarkChange per distinct selected type, one
        // category name across all elements and one prefix. For example, three doors of two types
        // need exactly two auto changes sharing a prefix.
        if (request.RenumberSelectedTypes && (request.TypeMarkChanges.Count != selectedTypes.Count || request.TypeMarkChanges.Any(c => c == null || !c.AutoMode) || elements.Select(e => e.Category?.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1 || request.TypeMarkChanges.Select(c => c.Prefix).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1))
        { result.Error = "Renumber requires one category and one prefix for every selected type."; result.TransactionOutcome = "ReadOnly"; return result; }
        if (request.FamilyMaterialChanges.Any(c => c == null || !selectedTypes.Contains(c.ExpectedTypeIdValue) || string.IsNullOrWhiteSpace(c.ParameterName)))
        { result.Error = "Family material target outside selection or missing parameter."; result.TransactionOutcome = "ReadOnly"; return result; }
        // Each rule rename must target a selected element, and at most one rule rename may act per
        // type. No rule rename may share its type with an element named by an explicit rename,
        // since both would set the same type name.
        if (request.RuleRenameChanges.Any(c => c == null || c.Rule == null || c.ElementIdValue <= 0 || !seenElements.Contains(c.ElementIdValue))
            || request.RuleRenameChanges.GroupBy(c => elements.First(e => e.Id.Value == c.ElementIdValue).GetTypeId().Value).Any(g => g.Count() > 1)
            || request.RuleRenameChanges.Any(c => request.RenameChanges.Any(r => r != null && elements.Any(e => e.Id.Value == c.ElementIdValue) && elements.Any(other => other.Id.Value == r.ElementIdValue && other.GetTypeId() == elements.First(e => e.Id.Value == c.ElementIdValue).GetTypeId()))))
        { result.Error = "Rule rename target outside selection, repeated or conflicts with explicit rename."; result.TransactionOutcome = "ReadOnly"; return result; }
        // Manual Type Mark edits arrive as type-scalar changes named "Type Mark". They are handled
        // here so they can be checked against auto allocation before the generic loop, which skips
        // them.
        foreach (var change in request.Changes.Where(c => c != null && c.IsTypeParameter && string.Equals(c.ParameterName, "Type Mark", StringComparison.OrdinalIgnoreCase)))
        {
            // ExpectedTypeIdValue 0 means every selected type. Owners are deduplicated by type id,
            // so instances sharing one type collapse to a single owner.
            var owners = elements.Where(element => change.ExpectedTypeIdValue == 0 || change.ExpectedTypeIdValue == element.GetTypeId().Value)
                .Select(element => doc.GetElement(element.GetTypeId()) as ElementType).Where(type => type != null).GroupBy(type => type.Id.Value).Select(group => group.First()).ToList();
            // A manual mark is rejected unless it resolves to exactly one type, which prevents
            // giving one mark to several types.
            if (owners.Count != 1) { result.Error = "Manual Type Mark must target one selected type."; result.TransactionOutcome = "ReadOnly"; return result; }
            var parameter = owners[0].get_Parameter(BuiltInParameter.WINDOW_TYPE_ID);
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String) { result.Error = "Writable Type Mark missing."; result.TransactionOutcome = "ReadOnly"; return result; }
            string before = parameter.AsString() ?? ""; if (change.ExpectedBefore != null && !string.Equals(before, change.ExpectedBefore, StringComparison.Ordinal)) { result.Error = "Expected-before mismatch."; result.TransactionOutcome = "ReadOnly"; return result; }
            // Rejects the edit when an auto TypeMarkChange targets an element of the same type,
            // because auto allocation would overwrite this mark.
            if (request.TypeMarkChanges.Any(mark => mark != null && mark.AutoMode && elements.Any(element => element.Id.Value == mark.ElementIdValue && element.GetTypeId() == owners[0].Id)))
            { result.Error = "Conflicting manual Type Mark and auto allocation."; result.TransactionOutcome = "ReadOnly"; return result; }
            // The validated mark is written with the scalar writes below.
            var markRow = new AQPropertiesParameterTargetResult { ElementIdValue = elements.First(element => element.GetTypeId() == owners[0].Id).Id.Value, TargetIdValue = owners[0].Id.Value, ParameterName = change.ParameterName, IsTypeParameter = true, Before = before, BeforeRaw = before, Requested = change.Value ?? "", ReadBack = before, ReadBackRaw = before };
            // Before and ReadBack both hold the current mark until the write replays inside the
            // transaction.
            result.Parameters.Add(markRow);
            writes.Add((parameter, markRow));
        }
        // A non-auto TypeMarkChange assigns no mark. A rename on the same element whose template
        // uses `{TypeMark}` would therefore depend on an inactive rule, so the request is refused.
        if (request.TypeMarkChanges.Any(x => x != null && !x.AutoMode && request.RenameChanges.Any(y => y != null && y.ElementIdValue == x.ElementIdValue && (y.DesiredName ?? "").Contains("{TypeMark}")))) { result.Error = "Type Mark rule inactive; dependent rename skipped."; result.TransactionOutcome = "ReadOnly"; return result; }
        foreach (var change in request.Changes)
        {
            // A change needs either a name or a parameter id to resolve its parameter.
            if (change == null || (string.IsNullOrWhiteSpace(change.ParameterName) && change.ParameterIdValue == 0)) { result.Error = "Parameter identifier missing."; return result; }
            if (change.IsTypeParameter && change.ExpectedTypeIdValue != 0 && !selectedTypes.Contains(change.ExpectedTypeIdValue)) { result.Error = "Type scalar target outside selection."; result.TransactionOutcome = "ReadOnly"; return result; }
            // Every change is applied to every selected element. Instance parameters give one
            // write per element, and type parameters give one per distinct type after the
            // duplicate-key check below.
            foreach (var element in elements)
            {
                // Type Mark was validated and queued above.
                if (change.IsTypeParameter && string.Equals(change.ParameterName, "Type Mark", StringComparison.OrdinalIgnoreCase)) continue;
                // A type change bound to a specific type skips elements of other types;
                // ExpectedTypeIdValue 0 lets it reach all of them.
                if (change.IsTypeParameter && change.ExpectedTypeIdValue != 0 && change.ExpectedTypeIdValue != element.GetTypeId().Value) continue;
                // Type parameters are written on the element's type, instance parameters on the
                // element itself.
                var owner = change.IsTypeParameter ? doc.GetElement(element.GetTypeId()) : element;
                if (owner == null) { result.Error = "Parameter owner missing."; return result; }
                var parameter = AQPropertiesParametersEngine.ResolveParameter(owner, change);
                // Only string, integer and double storage are written here. ElementId-valued
                // parameters go through the family material or layer paths.
                if (parameter == null || parameter.IsReadOnly || (parameter.StorageType != StorageType.String && parameter.StorageType != StorageType.Integer && parameter.StorageType != StorageType.Double))
                { result.Error = "Writable scalar parameter missing or unsupported."; return result; }
                var key = (owner.Id.Value, parameter.Id.Value);
                // A repeated key comes from a second instance of the same type, or from a second
                // change naming the same parameter.
                if (!writeKeys.Add(key))
                {
                    var prior = writeValues[key];
                    if (change.ExpectedBefore != null && !string.Equals(change.ExpectedBefore, AQPropertiesParametersEngine.RawValueOf(parameter), StringComparison.Ordinal))
                    { result.Error = "Expected-before mismatch."; result.TransactionOutcome = "ReadOnly"; return result; }
                    // A repeat is allowed only with the identical requested value and compatible
                    // expected-before values. For example, walls 11 and 12 of type 42 setting type
                    // parameter P to "X" give key (42, P) twice, and the second pass continues
                    // without queuing again.
                    if (string.Equals(prior.requested, change.Value, StringComparison.Ordinal) && (prior.expected == null || change.ExpectedBefore == null || string.Equals(prior.expected, change.ExpectedBefore, StringComparison.Ordinal))) continue;
                    result.Error = "Conflicting scalar edits for the same parameter."; result.TransactionOutcome = "ReadOnly"; return result;
                }
                // The first occurrence records its requested and expected values so that later
                // repeats can be compared against them.
                writeValues.Add(key, (change.Value, change.ExpectedBefore));
                string beforeRaw = AQPropertiesParametersEngine.RawValueOf(parameter);
                if (change.ExpectedBefore != null && !string.Equals(change.ExpectedBefore, beforeRaw, StringComparison.Ordinal))
                { result.Error = "Expected-before mismatch."; result.TransactionOutcome = "ReadOnly"; return result; }
                // Parses the requested text against the parameter's storage before anything is
                // written, so a bad value stops the run before the transaction opens.
                if (!AQPropertiesParametersEngine.TryParseValue(parameter, change.Value, out string error)) { result.Error = error; return result; }
                var row = new AQPropertiesParameterTargetResult
                {
                    ElementIdValue = element.Id.Value,
                    TargetIdValue = owner.Id.Value,
                    ParameterName = change.ParameterName,
                    IsTypeParameter = change.IsTypeParameter,
                    Before = AQPropertiesParametersEngine.ValueOf(parameter),
                    BeforeRaw = beforeRaw,
                    Requested = change.Value ?? "",
                    ReadBack = AQPropertiesParametersEngine.ValueOf(parameter),
                    ReadBackRaw = beforeRaw
                };
                result.Parameters.Add(row);
                writes.Add((parameter, row));
            }
        }
        // Returns read-only without opening a transaction when no scalar write was queued and
        // every other change list is empty.
        if (writes.Count == 0 && request.MaterialMarkChanges.Count == 0 && request.LayerChanges.Count == 0
            && request.TypeMarkChanges.Count == 0 && request.RenameChanges.Count == 0 && request.RuleRenameChanges.Count == 0 && request.FamilyMaterialChanges.Count == 0)
        { result.TransactionOutcome = "ReadOnly"; return result; }
        // Every write below shares this one transaction, so a failure in any helper undoes all of
        // them, including scalar writes already made.
        using (var tx = new Transaction(doc, "FenbeVel Apply Properties"))
        {
            try
            {
                if (tx.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction did not start.");
                // Scalar writes run first. After each Set, the row is refreshed from the parameter
                // itself, so the row reports what Revit stored, which may differ from the
                // requested text.
                foreach (var item in writes)
                {
                    if (!AQPropertiesParametersEngine.SetValue(item.parameter, item.row.Requested)) throw new InvalidOperationException("Parameter.Set returned false.");
                    item.row.ReadBack = AQPropertiesParametersEngine.ValueOf(item.parameter);
                    item.row.ReadBackRaw = AQPropertiesParametersEngine.RawValueOf(item.parameter);
                    item.row.Status = "Applied";
                }
                ApplyMaterialMarks(doc, request.MaterialMarkChanges, result.Materials);
                ApplyLayers(doc, request.LayerChanges, result.Layers);
                ApplyFamilyMaterials(doc, request.FamilyMaterialChanges, selectedTypes, result.FamilyMaterials);
                // Type marks run before renames because ApplyRenames substitutes `{TypeMark}` with
                // the mark currently on the type, which this call may have just changed.
                ApplyTypeMarks(doc, request.TypeMarkChanges, selectedTypes, result.TypeMarks, result.ClearedUnusedTypeIds, request.RenumberSelectedTypes);
                ApplyRenames(doc, request.RenameChanges, selectedTypes, result.Types, request.PreserveWritesOnRenameConflict);
                ApplyRuleRenames(doc, request.RuleRenameChanges, elements, result.Types, request.PreserveWritesOnRenameConflict);
                // A preview runs every write and read-back, then rolls back. The rows show the
                // prospective values while the document stays unchanged.
                if (request.PreviewOnly)
                {
                    if (tx.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Preview rollback failed.");
                    result.TransactionOutcome = "RolledBack";
                }
                else
                {
                    if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Commit failed.");
                    result.TransactionOutcome = "Committed";
                }
                // Scalar, material, layer and family material rows all count as written. Type mark
                // and rename rows count only with status "Applied", so "Unchanged" and "Conflict"
                // renames are excluded.
                result.Written = writes.Count + result.Materials.Count + result.Layers.Count + result.FamilyMaterials.Count + result.TypeMarks.Count(x => x.Status == "Applied") + result.Types.Count(x => x.Status == "Applied");
                result.Success = true;
            }
            catch (Exception ex)
            {
                // A helper may have thrown while the transaction was still started, so it is
                // rolled back here. A failed Commit or RollBack also lands here with its message.
                if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                result.Error = ex.Message;
                result.TransactionOutcome = "Failed";
                // Scalar rows are kept but marked Failed, with read-back restored to the before
                // values. Every other row list is cleared, because those edits were undone.
                foreach (var row in result.Parameters) { row.Status = "Failed"; row.ReadBack = row.Before; row.ReadBackRaw = row.BeforeRaw; row.Reason = ex.Message; }
                result.Materials.Clear(); result.Layers.Clear(); result.FamilyMaterials.Clear(); result.TypeMarks.Clear(); result.ClearedUnusedTypeIds.Clear(); result.Types.Clear();
            }
        }
        return result;
    }

    static void ApplyMaterialMarks(Document doc, List<AQPropertiesMaterialMarkChange> changes, List<AQPropertiesMaterialRow> rows)
    {
        AQPropertiesDuplicateEngine.ApplyMaterialMarks(doc, changes, rows);
    }

    /// <summary>
    /// Each change must target a selected family type, and each (type, parameter) pair may appear
    /// once. The parameter is found by name and must hold an ElementId.
    /// </summary>
    static void ApplyFamilyMaterials(Document doc, List<AQPropertiesFamilyMaterialChange> changes, HashSet<long> selectedTypes, List<AQPropertiesFamilyMaterialRow> rows)
    {
        var keys = new HashSet<(long type, long parameter)>();
        foreach (var change in changes)
        {
            if (change == null || !selectedTypes.Contains(change.ExpectedTypeIdValue)) throw new InvalidOperationException("Family material target outside selection.");
            var type = doc.GetElement(new ElementId(change.ExpectedTypeIdValue)) as FamilySymbol;
            var parameter = type?.LookupParameter(change.ParameterName);
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.ElementId || !keys.Add((type.Id.Value, parameter.Id.Value))) throw new InvalidOperationException("Writable family material parameter missing or repeated.");
            long before = parameter.AsElementId().Value;
            // The current material must equal the id the caller saw; otherwise the change is
            // refused.
            if (before != change.ExpectedBeforeMaterialIdValue) throw new InvalidOperationException("Expected-before family material mismatch.");
            if (!(doc.GetElement(new ElementId(change.MaterialIdValue)) is Material)) throw new InvalidOperationException("Requested family material missing.");
            // Set is skipped when the material is already the requested one. The read-back check
            // still runs, so an unchanged value still yields a row.
            if (before != change.MaterialIdValue && !parameter.Set(new ElementId(change.MaterialIdValue))) throw new InvalidOperationException("Family material Parameter.Set returned false.");
            long after = parameter.AsElementId().Value;
            if (after != change.MaterialIdValue) throw new InvalidOperationException("Family material read-back mismatch.");
            rows.Add(new AQPropertiesFamilyMaterialRow { TypeIdValue = type.Id.Value, ParameterName = change.ParameterName, BeforeMaterialIdValue = before, ReadBackMaterialIdValue = after });
        }
    }

    /// <summary>
    /// Only auto-mode changes assign marks. Changes without AutoMode are still checked for a valid,
    /// selected, non-repeated type but produce no row.
    /// </summary>
    static void ApplyTypeMarks(Document doc, List<AQPropertiesTypeMarkChange> changes, HashSet<long> selectedTypes, List<AQPropertiesTypeMarkRow> rows, List<long> clearedUnusedTypeIds, bool renumberSelectedTypes)
    {
        // Types handled in this call, which ensures one mark change per type.
        var assigned = new HashSet<long>(); // typeIdValue
        // Marks assigned in this call, compared without regard to case, so two selected types
        // never receive the same mark.
        var marks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ids of types that have at least one non-type element using them, meaning placed types.
        // Only placed types block a mark or name or are protected from clearing.
        var placed = new HashSet<long>(
            new FilteredElementCollector(doc).WhereElementIsNotElementType().Select(x => x.GetTypeId().Value).Where(x => x > 0));
        // When renumbering, changes are processed in ascending type id order, so the numbering
        // sequence does not depend on request order.
        var materialized = renumberSelectedTypes
            ? changes.OrderBy(change => doc.GetElement(new ElementId(change.ElementIdValue)).GetTypeId().Value)
            : (IEnumerable<AQPropertiesTypeMarkChange>)changes;
        // Numbers handed out so far in a renumber run. They seed the used set for each later type.
        var assignedNumbers = new HashSet<int>();
        foreach (var change in materialized)
        {
            if (change == null || change.ElementIdValue <= 0) throw new InvalidOperationException("Invalid Type Mark target.");
            var element = doc.GetElement(new ElementId(change.ElementIdValue));
            // The target may be a type itself or an instance whose type is used.
            ElementType type = element as ElementType ?? (element == null ? null : doc.GetElement(element.GetTypeId()) as ElementType);
            if (type == null || !selectedTypes.Contains(type.Id.Value) || !assigned.Add(type.Id.Value)) throw new InvalidOperationException("Type Mark target outside selection or repeated.");
            if (change.AutoMode)
            {
                // The rule's category must match the element's category, or the type's category
                // when the element has none, and a prefix is required.
                if (string.IsNullOrWhiteSpace(change.CategoryName)
                    || !string.Equals(change.CategoryName, element.Category?.Name ?? type.Category?.Name, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(change.Prefix)) throw new InvalidOperationException("Type Mark rule inactive or category/prefix mismatch.");
                var markParameter = type.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID);
                if (markParameter == null || markParameter.IsReadOnly || markParameter.StorageType != StorageType.String)
                    throw new InvalidOperationException("Writable Type Mark missing.");
                string before = markParameter.AsString() ?? "";
                if (change.ExpectedBeforeTypeMark != null && !string.Equals(before, change.ExpectedBeforeTypeMark, StringComparison.Ordinal))
                    throw new InvalidOperationException("Expected-before Type Mark mismatch.");
                string prefix = change.Prefix;
                int beforeNumber = 0;
                // Parses the numeric tail after the prefix. For example, mark "D-03" with prefix
                // "D-" gives beforeNumber 3, while "X7" gives no number.
                bool hasNumber = before.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(before.Substring(prefix.Length), out beforeNumber);
                // True when another placed type already carries the same mark as this type.
                bool placedMarkConflict = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                    .Any(other => other.Id != type.Id && placed.Contains(other.Id.Value)
                        && string.Equals(other.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID)?.AsString(), before, StringComparison.OrdinalIgnoreCase));
                // The name this type would get with its current mark, checked against placed types
                // of the same class to see whether keeping the mark leaves a name collision.
                string desiredNow = (change.DesiredName ?? "").Replace("{TypeMark}", before);
                bool placedNameConflict = !string.IsNullOrWhiteSpace(desiredNow)
                    && new FilteredElementCollector(doc).OfClass(type.GetType()).Cast<ElementType>()
                        .Any(other => other.Id != type.Id && placed.Contains(other.Id.Value) && string.Equals(other.Name, desiredNow, StringComparison.OrdinalIgnoreCase));
                // A mark counts as a duplicate only when it has the prefix-number form and is
                // already used in this run or by another placed type.
                bool duplicate = hasNumber && (marks.Contains(before) || placedMarkConflict);
                // Renumbering is passed as a forced new mark, so every selected type is renumbered
                // instead of keeping its mark.
                bool keep = AQPropertiesTypeMarkPolicy.KeepExisting(before, prefix, change.ForceNew || renumberSelectedTypes, marks.Contains(before), duplicate, placedNameConflict);
                int number = beforeNumber;
                string assignedMark = before;
                if (!keep)
                {
                    // Without `{TypeMark}` in the template, a new mark cannot change the colliding
                    // name, so the conflict is not solvable here.
                    if (placedNameConflict && !(change.DesiredName ?? "").Contains("{TypeMark}"))
                        throw new InvalidOperationException("Cannot resolve prospective name without Type Mark template.");
                    // In a renumber run, the selected types' own current marks are ignored because
                    // they are being replaced; only numbers already handed out this run are
                    // reserved. Otherwise the set starts empty.
                    var usedNumbers = renumberSelectedTypes ? new HashSet<int>(assignedNumbers) : new HashSet<int>();
                    foreach (var other in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>())
                    {
                        // Numbers held by unplaced types are not reserved, so their marks may be
                        // reused; ClearUnusedDuplicateMarks later clears such duplicates.
                        if (!placed.Contains(other.Id.Value) || (renumberSelectedTypes && selectedTypes.Contains(other.Id.Value))) continue;
                        string otherMark = other.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID)?.AsString() ?? "";
                        if (otherMark.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(otherMark.Substring(prefix.Length), out int used)) usedNumbers.Add(used);
                    }

                    bool resolved = false;
                    // Tries up to 200 numbers. Each rejected number is added to the used set
                    // before the next NextFreeNumber call, so the same number is not offered
                    // twice.
                    for (int attempts = 0; attempts < 200; attempts++)
                    {
                        number = AQPropertiesTypeMarkPolicy.NextFreeNumber(usedNumbers);
                        // Uses at least two digits: number 7 with prefix "D-" gives "D-07", and
                        // 123 gives "D-123".
                        assignedMark = prefix + number.ToString("00");
                        string candidateName = (change.DesiredName ?? "").Replace("{TypeMark}", assignedMark);
                        // A candidate is rejected if this run already assigned its mark, or if its
                        // templated name is held by another placed type of the same class.
                        bool nameUsed = marks.Contains(assignedMark) || (!string.IsNullOrWhiteSpace(candidateName) && new FilteredElementCollector(doc).OfClass(type.GetType()).Cast<ElementType>().Any(
                            other => other.Id != type.Id && placed.Contains(other.Id.Value) && string.Equals(other.Name, candidateName, StringComparison.OrdinalIgnoreCase)));
                        if (!nameUsed) { resolved = true; break; }
                        usedNumbers.Add(number);
                    }
                    if (!resolved) throw new InvalidOperationException("No free Type Mark and type name found.");
                    if (!markParameter.Set(assignedMark)) throw new InvalidOperationException("Could not set Type Mark.");
                }
                // When the existing mark is kept, number is the parsed tail, or 0 when none
                // parsed. That value is reserved for later types in a renumber run.
                if (renumberSelectedTypes) assignedNumbers.Add(number);
                marks.Add(assignedMark);
                // Checked for both kept and new marks, so the row always matches what is stored on
                // the type.
                if ((markParameter.AsString() ?? "") != assignedMark) throw new InvalidOperationException("Type Mark read-back mismatch.");
                // Clears the same mark from other types, passing placed types as protected so that
                // marks on types in use are left alone.
                ClearUnusedDuplicateMarks(doc, type, assignedMark, placed, clearedUnusedTypeIds);
                var row = new AQPropertiesTypeMarkRow
                {
                    ElementIdValue = change.ElementIdValue,
                    TypeIdValue = type.Id.Value,
                    BeforeTypeMark = before,
                    ReadBackTypeMark = assignedMark,
                    DuplicateFixed = duplicate,
                    Status = "Applied"
                };
                // For door and window categories, two named string parameters are kept in step
                // with the mark, looked up on the type first and then on the instance. The prefix
                // without trailing hyphens goes to the first, and the two-digit number to the
                // second. For example, prefix "D-" and number 7 give "D" and "07".
                if (element.Category?.Id.Value == (long)BuiltInCategory.OST_Doors || element.Category?.Id.Value == (long)BuiltInCategory.OST_Windows)
                {
                    var kind = type.LookupParameter("建具 種類") ?? element.LookupParameter("建具 種類");
                    var doorNumber = type.LookupParameter("建具 番号") ?? element.LookupParameter("建具 番号");
                    WriteSymbol(kind, prefix.TrimEnd('-'));
                    WriteSymbol(doorNumber, number.ToString("00"));
                    row.DoorKind = kind?.AsString() ?? "";
                    row.DoorNumber = doorNumber?.AsString() ?? "";
                }
                rows.Add(row);
            }
        }
    }

    /// <summary>
    /// Silently skips a missing, read-only or non-string parameter, and writes only when the value
    /// differs, so an equal value costs no Set call.
    /// </summary>
    static void WriteSymbol(Parameter parameter, string value)
    {
        if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String && !string.Equals(parameter.AsString(), value, StringComparison.Ordinal) && !parameter.Set(value))
            throw new InvalidOperationException("Could not synchronize door/window parameter.");
    }

    /// <summary>
    /// Renames selected types, once each. `{TypeMark}` is replaced by the type's current mark,
    /// which ApplyTypeMarks may have just assigned within the same transaction.
    /// </summary>
    static void ApplyRenames(Document doc, List<AQPropertiesRenameChange> changes, HashSet<long> selectedTypes, List<AQPropertiesRenameRow> rows, bool preserveWritesOnConflict)
    {
        var assigned = new HashSet<long>(); // typeIdValue
        foreach (var change in changes)
        {
            if (change == null || change.ElementIdValue <= 0) throw new InvalidOperationException("Null or invalid rename target.");
            var element = doc.GetElement(new ElementId(change.ElementIdValue));
            ElementType type = element as ElementType ?? (element == null ? null : doc.GetElement(element.GetTypeId()) as ElementType);
            if (type == null || !selectedTypes.Contains(type.Id.Value)) throw new InvalidOperationException("Rename target outside selection.");
            if (!assigned.Add(type.Id.Value)) throw new InvalidOperationException("Repeated type rename target.");
            string before = type.Name ?? "";
            if (change.ExpectedBeforeName != null && !string.Equals(before, change.ExpectedBeforeName, StringComparison.Ordinal)) throw new InvalidOperationException("Expected-before type name mismatch.");
            if (string.IsNullOrWhiteSpace(change.DesiredName)) throw new InvalidOperationException("Desired type name missing.");
            string desired = change.DesiredName.Replace("{TypeMark}", type.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID)?.AsString() ?? "");
            var row = new AQPropertiesRenameRow { ElementIdValue = change.ElementIdValue, TypeIdValue = type.Id.Value, BeforeName = before, DesiredName = desired, ReadBackName = before };
            // With preserveWritesOnConflict, a name held by a placed type is reported as a
            // Conflict row instead of throwing, so the rest of the transaction can still commit.
            if (preserveWritesOnConflict && IsNameHeldByPlacedType(doc, type, desired))
            {
                row.Status = "Conflict";
                row.Reason = "Desired name held by a placed type.";
                rows.Add(row);
            }
            else
            {
                // A change only in letter case needs no eviction, because the name comparisons
                // treat it as the same name. For example, "Door A" to "door a" skips eviction but
                // still sets the new casing.
                long evicted = string.Equals(before, desired, StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : EvictUnusedNameHolder(doc, type, desired);
                if (!string.Equals(before, desired, StringComparison.Ordinal)) type.Name = desired;
                if (!string.Equals(type.Name, desired, StringComparison.Ordinal)) throw new InvalidOperationException("Rename read-back mismatch.");
                row.ReadBackName = type.Name;
                row.EvictedTypeIdValue = evicted;
                // "Unchanged" means the name was already exactly the desired one; such rows are
                // not counted as written.
                row.Status = string.Equals(before, type.Name, StringComparison.Ordinal) ? "Unchanged" : "Applied";
                rows.Add(row);
            }
        }
    }

    /// <summary>
    /// Element lookup by First relies on Execute having already confirmed that every rule rename
    /// targets a selected element.
    /// </summary>
    static void ApplyRuleRenames(Document doc, List<AQPropertiesRuleRenameChange> changes, List<Element> elements, List<AQPropertiesRenameRow> rows, bool preserveWritesOnConflict)
    {
        foreach (var change in changes)
        {
            var element = elements.First(e => e.Id.Value == change.ElementIdValue);
            var type = doc.GetElement(element.GetTypeId()) as ElementType;
            if (type == null || !string.Equals(change.Rule.CategoryName, element.Category?.Name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Rule category mismatch.");
            string before = type.Name ?? "";
            if (change.ExpectedBeforeName != null && !string.Equals(before, change.ExpectedBeforeName, StringComparison.Ordinal)) throw new InvalidOperationException("Expected-before type name mismatch.");
            // Only auto rules rename. A rule that is not in auto mode, or one that builds an empty
            // name, produces no row.
            if (change.Rule.AutoMode)
            {
                // The rule name is built from the element's current state inside the transaction,
                // so it reflects the scalar writes and type marks made earlier in this run.
                string desired = AQPropertiesNaming.ComposeTypeName(AQPropertiesAnalyzeEngine.BuildRuleName(element, change.Rule, doc), change.Rule.NameSuffix);
                if (!string.IsNullOrWhiteSpace(desired))
                {
                    var row = new AQPropertiesRenameRow { ElementIdValue = change.ElementIdValue, TypeIdValue = type.Id.Value, BeforeName = before, DesiredName = desired, ReadBackName = before };
                    if (preserveWritesOnConflict && IsNameHeldByPlacedType(doc, type, desired))
                    {
                        row.Status = "Conflict";
                        row.Reason = "Desired name held by a placed type.";
                        rows.Add(row);
                    }
                    else
                    {
                        long evicted = string.Equals(before, desired, StringComparison.OrdinalIgnoreCase)
                            ? 0
                            : EvictUnusedNameHolder(doc, type, desired);
                        if (!string.Equals(before, desired, StringComparison.Ordinal)) type.Name = desired;
                        if (!string.Equals(type.Name, desired, StringComparison.Ordinal)) throw new InvalidOperationException("Rule rename read-back mismatch.");
                        row.ReadBackName = type.Name;
                        row.EvictedTypeIdValue = evicted;
                        row.Status = string.Equals(before, type.Name, StringComparison.Ordinal) ? "Unchanged" : "Applied";
                        rows.Add(row);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns false when the type already has the name, ignoring case. Otherwise it finds another
    /// type holding the name and reports whether any non-type element uses that holder.
    /// </summary>
    static bool IsNameHeldByPlacedType(Document doc, ElementType type, string desired)
    {
        if (string.Equals(type.Name, desired, StringComparison.OrdinalIgnoreCase)) return false;
        // Family types are compared only with sibling types in the same family. Other types are
        // compared with every type of the same runtime class.
        var holders = type is FamilySymbol symbol && symbol.Family != null
            ? symbol.Family.GetFamilySymbolIds().Select(id => doc.GetElement(id) as ElementType).Where(t => t != null)
            : new FilteredElementCollector(doc).OfClass(type.GetType()).Cast<ElementType>();
        var holder = holders.FirstOrDefault(other => other.Id != type.Id && string.Equals(other.Name, desired, StringComparison.OrdinalIgnoreCase));
        return holder != null && new FilteredElementCollector(doc).WhereElementIsNotElementType().Any(element => element.GetTypeId() == holder.Id);
    }

    /// <summary>
    /// Frees the desired name by renaming the other type that holds it, and returns the holder's
    /// id, or 0 when nothing held the name. The policy decides whether the holder may be renamed,
    /// given whether it is used or listed in protectedTypeIds.
    /// </summary>
    internal static long EvictUnusedNameHolder(Document doc, ElementType type, string desired, HashSet<ElementId> protectedTypeIds = null)
    {
        var holders = type is FamilySymbol symbol && symbol.Family != null
            ? symbol.Family.GetFamilySymbolIds().Select(id => doc.GetElement(id) as ElementType).Where(t => t != null)
            : new FilteredElementCollector(doc).OfClass(type.GetType()).Cast<ElementType>();
        var holder = holders.FirstOrDefault(other => other.Id != type.Id && string.Equals(other.Name, desired, StringComparison.OrdinalIgnoreCase));
        if (holder == null) return 0;
        bool sourceUsed = new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .Any(element => element.GetTypeId() == holder.Id);
        if (!AQPropertiesTypeMarkPolicy.MayEvictNameHolder(sourceUsed || (protectedTypeIds != null && protectedTypeIds.Contains(holder.Id))))
            throw new InvalidOperationException("Desired name held by another type.");

        string original = holder.Name;
        bool renamed = false;
        // Tries " (copy)", then " (copy 2)" up to " (copy 99)". For example, "Type A" becomes
        // "Type A (copy)", or "Type A (copy 2)" if that name is taken among the same holders.
        for (int suffix = 1; suffix <= 99; suffix++)
        {
            string candidate = original + (suffix == 1 ? " (copy)" : " (copy " + suffix + ")");
            bool free = !holders
                .Any(other => other.Id != holder.Id && string.Equals(other.Name, candidate, StringComparison.OrdinalIgnoreCase));
            if (!free) continue;
            holder.Name = candidate;
            if (!string.Equals(holder.Name, candidate, StringComparison.Ordinal))
                throw new InvalidOperationException("Unused holder rename read-back mismatch.");
            renamed = true;
            break;
        }
        if (!renamed) throw new InvalidOperationException("No free unused holder name.");

        // The renamed holder also loses its Type Mark and the two door/window parameters, so it no
        // longer shares a mark with the type taking its name.
        ClearHolderSymbol(holder.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID));
        ClearHolderSymbol(holder.LookupParameter("建具 種類"));
        ClearHolderSymbol(holder.LookupParameter("建具 番号"));
        return holder.Id.Value;
    }

    /// <summary>
    /// Scans every type in the document and lets the policy decide whether each one's mark is an
    /// unused duplicate of the given mark. The owner and protected (placed) types are passed to the
    /// policy so it can exclude them.
    /// </summary>
    internal static void ClearUnusedDuplicateMarks(Document doc, ElementType owner, string mark, HashSet<long> protectedTypeIds, List<long> clearedUnusedTypeIds)
    {
        if (string.IsNullOrEmpty(mark)) return;
        foreach (var other in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>())
        {
            var markParameter = other.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID);
            if (!AQPropertiesTypeMarkPolicy.ShouldClearUnusedDuplicate(
                other.Id == owner.Id, protectedTypeIds.Contains(other.Id.Value), mark, markParameter?.AsString())) continue;
            // Once a mark is chosen for clearing, it must be a writable string; otherwise the
            // whole transaction fails instead of leaving a duplicate behind.
            if (markParameter.IsReadOnly || markParameter.StorageType != StorageType.String)
                throw new InvalidOperationException("Unused duplicate Type Mark cannot be cleared.");
            ClearHolderSymbol(markParameter);
            clearedUnusedTypeIds.Add(other.Id.Value);
        }
    }

    /// <summary>
    /// Does nothing for a missing, read-only, non-string or already empty parameter. After
    /// clearing, it confirms the value reads back as empty.
    /// </summary>
    static void ClearHolderSymbol(Parameter parameter)
    {
        if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String || string.IsNullOrEmpty(parameter.AsString())) return;
        if (!parameter.Set("") || !string.IsNullOrEmpty(parameter.AsString())) throw new InvalidOperationException("Could not clear unused holder symbol.");
    }

    /// <summary>
    /// Each (type, layer index) pair may be edited once. Layer count, material and width must still
    /// match what the caller saw.
    /// </summary>
    static void ApplyLayers(Document doc, List<AQPropertiesLayerChange> changes, List<AQPropertiesLayerRow> rows)
    {
        var touched = new HashSet<(long type, int index)>();
        foreach (var change in changes)
        {
            if (change == null || !touched.Add((change.ExpectedTypeIdValue, change.LayerIndex))) throw new InvalidOperationException("Null or repeated layer target.");
            var type = doc.GetElement(new ElementId(change.ExpectedTypeIdValue)) as HostObjAttributes;
            var compound = type?.GetCompoundStructure();
            var layers = compound?.GetLayers();
            if (layers == null || layers.Count != change.ExpectedLayerCount || change.LayerIndex < 0 || change.LayerIndex >= layers.Count) throw new InvalidOperationException("Layer count or index mismatch.");
            var layer = layers[change.LayerIndex];
            // Revit stores widths in feet, and rows report millimetres, so 0.5 ft becomes 152.4
            // mm. The expected-width check allows a 0.001 mm difference.
            var row = new AQPropertiesLayerRow { TypeIdValue = type.Id.Value, LayerIndex = change.LayerIndex, BeforeMaterialIdValue = layer.MaterialId.Value, BeforeThicknessMm = layer.Width * 304.8 };
            if (row.BeforeMaterialIdValue != change.ExpectedMaterialIdValue || (change.ExpectedThicknessMm.HasValue && Math.Abs(change.ExpectedThicknessMm.Value - row.BeforeThicknessMm) > .001)) throw new InvalidOperationException("Expected-before layer mismatch.");
            if (change.ThicknessMm.HasValue && (!double.IsFinite(change.ThicknessMm.Value) || change.ThicknessMm.Value < 0)) throw new InvalidOperationException("Invalid layer thickness.");
            // InvalidElementId is accepted as a material, allowing a layer to be set to no
            // material. Any other id must be a Material.
            if (change.MaterialIdValue.HasValue && change.MaterialIdValue.Value != ElementId.InvalidElementId.Value && !(doc.GetElement(new ElementId(change.MaterialIdValue.Value)) is Material)) throw new InvalidOperationException("Requested layer material missing.");
            if (!change.ThicknessMm.HasValue && !change.MaterialIdValue.HasValue) throw new InvalidOperationException("No layer changes.");
            if (change.MaterialIdValue.HasValue) layer.MaterialId = new ElementId(change.MaterialIdValue.Value);
            if (change.ThicknessMm.HasValue) layer.Width = change.ThicknessMm.Value / 304.8;
            // The edited layer list is written back to the structure and the structure to the
            // type. It is then reread from the type, so the row reflects what Revit stored.
            compound.SetLayers(layers);
            type.SetCompoundStructure(compound);
            var after = type.GetCompoundStructure().GetLayers()[change.LayerIndex];
            row.ReadBackMaterialIdValue = after.MaterialId.Value;
            row.ReadBackThicknessMm = after.Width * 304.8;
            if ((change.MaterialIdValue.HasValue && row.ReadBackMaterialIdValue != change.MaterialIdValue.Value) || (change.ThicknessMm.HasValue && Math.Abs(row.ReadBackThicknessMm - change.ThicknessMm.Value) > .001)) throw new InvalidOperationException("Layer read-back mismatch.");
            row.Status = "Applied"; rows.Add(row);
        }
    }
}

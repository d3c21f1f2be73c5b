/*
 * Applies Type Mark changes to element types in a Revit document and reports the outcome for each
 * requested change. Execute first checks the document and request, then records which types have
 * placed instances and turns each change into a result row that is either skipped with a reason or
 * planned. All planned rows are written in one transaction: for each prefix it gathers the numbers
 * already used, asks AQPropertiesTypeMarkPolicy whether to keep the current mark or take a new
 * number, and syncs door and window parameters. A preview rolls back, otherwise the transaction
 * commits. Any exception rolls back and marks every planned row failed.
 */
namespace FenbeVel;

using Autodesk.Revit.DB;

public static class AQPropertiesTypeMarkEngine
{
    public static AQPropertiesTypeMarkResult Execute(Document doc, AQPropertiesTypeMarkRequest request)
    {
        var result = new AQPropertiesTypeMarkResult();
        // The document must not already be modifiable, meaning no transaction is open, and its
        // CreationGUID must match the request case-insensitively.
        if (doc == null || request == null || doc.IsModifiable || request.Changes == null || string.IsNullOrWhiteSpace(request.ExpectedDocumentCreationGuid) || !string.Equals(doc.CreationGUID.ToString(), request.ExpectedDocumentCreationGuid, StringComparison.OrdinalIgnoreCase))
        {
            result.Error = "Document, transaction or GUID mismatch.";
            return result;
        }

        // These are the type ids of every non-type element. Later number scans and duplicate
        // checks only look at types that have at least one placed instance.
        var placed = new HashSet<ElementId>();
        foreach (var instance in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            var typeId = instance.GetTypeId();
            if (typeId != ElementId.InvalidElementId) placed.Add(typeId);
        }
        // This is keyed by type id, so if an instance and its own type are both requested, only
        // the first change is planned.
        var duplicate = new HashSet<long>();
        var planned = new List<(ElementType Type, Element Source, AQPropertiesTypeMarkChange Change, AQPropertiesTypeMarkRow Row)>();
        foreach (var change in request.Changes)
        {
            // The row is added before any check, so every change appears in the result. A null
            // change gets ElementIdValue 0.
            var row = new AQPropertiesTypeMarkRow { ElementIdValue = change?.ElementIdValue ?? 0 };
            result.Types.Add(row);
            var element = change != null && change.ElementIdValue > 0 ? doc.GetElement(new ElementId(change.ElementIdValue)) : null;
            // The id may name a type or an instance. An instance resolves to its type, and the
            // element itself stays as Source for the category check and the parameter fallback.
            var type = element as ElementType ?? (element != null ? doc.GetElement(element.GetTypeId()) as ElementType : null);
            if (type == null) { row.Reason = "Type missing."; continue; }
            row.TypeIdValue = type.Id.Value;
            var mark = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
            row.BeforeTypeMark = mark?.AsString() ?? "";
            // Skipped rows report their mark unchanged.
            row.ReadBackTypeMark = row.BeforeTypeMark;
            if (!duplicate.Add(type.Id.Value)) { row.Reason = "Repeated type; handled once."; continue; }
            // The change is non-null here, because a type was found. The category name is taken
            // from the source element, or from the type when the element has none.
            if (!change.AutoMode || string.IsNullOrWhiteSpace(change.CategoryName) || !string.Equals(change.CategoryName, element.Category?.Name ?? type.Category?.Name, StringComparison.OrdinalIgnoreCase)) { row.Reason = "Rule inactive or category mismatch."; continue; }
            if (string.IsNullOrWhiteSpace(change.Prefix) || mark == null || mark.IsReadOnly || mark.StorageType != StorageType.String) { row.Reason = "Missing prefix or writable Type Mark."; continue; }
            // A null expected value turns this check off. Otherwise the marks must match exactly,
            // including case. The row gets status "Conflict", which Count tallies as skipped.
            if (change.ExpectedBeforeTypeMark != null && !string.Equals(change.ExpectedBeforeTypeMark, row.BeforeTypeMark, StringComparison.Ordinal)) { row.Status = "Conflict"; row.Reason = "Expected-before Type Mark mismatch."; continue; }
            planned.Add((type, element, change, row));
        }
        // When nothing is planned, no transaction is opened.
        if (planned.Count == 0) { result.TransactionOutcome = "ReadOnly"; Count(result); return result; }

        using var transaction = new Transaction(doc, "FenbeVel Type Mark Properties");
        try
        {
            if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction did not start.");
            // Each prefix's used numbers are scanned once, the first time that prefix appears.
            // Keys ignore case, so "D-" and "d-" share one pool. The allocated map holds the
            // numbers this run has kept or assigned.
            var used = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            var allocated = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in planned)
            {
                var prefix = item.Change.Prefix;
                if (!used.TryGetValue(prefix, out var numbers))
                {
                    numbers = new HashSet<int>();
                    foreach (var other in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>())
                    {
                        if (!placed.Contains(other.Id)) continue;
                        var value = other.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? "";
                        // For example, with prefix "D-", the mark "D-07" adds 7, and "D-A1" is
                        // ignored.
                        if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(value[prefix.Length..], out var existingNumber)) numbers.Add(existingNumber);
                    }
                    used[prefix] = numbers;
                    allocated[prefix] = new HashSet<int>();
                }
                // This cannot be null, because the screening step rejected types without a Type
                // Mark.
                var mark = item.Type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)!;
                var before = item.Row.BeforeTypeMark;
                var current = 0;
                // If the current mark does not parse, current stays 0.
                var currentValid = before.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(before[prefix.Length..], out current);
                // This is true when a placed type outside this run already carries the same mark.
                // Planned types are excluded because their marks may change.
                var duplicateBefore = currentValid && new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>().Any(other => other.Id != item.Type.Id && placed.Contains(other.Id) && string.Equals(other.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString(), before, StringComparison.OrdinalIgnoreCase) && !planned.Any(target => target.Type.Id == other.Id));
                var duplicateMark = currentValid && (allocated[prefix].Contains(current) || duplicateBefore);
                // This is the name the type would have if the mark were kept. For example, "Door
                // {TypeMark}" with "D-03" gives "Door D-03". It is used only for the name clash
                // checks below.
                var desiredNow = (item.Change.DesiredName ?? "").Replace("{TypeMark}", before);
                var duplicateName = !string.IsNullOrWhiteSpace(desiredNow) && new FilteredElementCollector(doc).OfClass(item.Type.GetType()).Cast<ElementType>().Any(other => other.Id != item.Type.Id && placed.Contains(other.Id) && string.Equals(other.Name, desiredNow, StringComparison.OrdinalIgnoreCase));
                var keep = AQPropertiesTypeMarkPolicy.KeepExisting(before, prefix, item.Change.ForceNew, allocated[prefix].Contains(current), duplicateMark, duplicateName);
                var number = current;
                if (!keep)
                {
                    // Without the {TypeMark} placeholder, a new number cannot change the name, so
                    // the clash cannot be resolved and the whole transaction aborts.
                    if (duplicateName && !(item.Change.DesiredName ?? "").Contains("{TypeMark}")) throw new InvalidOperationException("Cannot resolve prospective name without Type Mark template.");
                    var free = false;
                    // NextFreeNumber is asked for a candidate up to 200 times, until a candidate's
                    // name does not clash with a placed type of the same class.
                    for (var guard = 0; guard < 200; guard++)
                    {
                        number = AQPropertiesTypeMarkPolicy.NextFreeNumber(numbers);
                        // Numbers are padded to two digits, so prefix "W-" with 5 gives "W-05",
                        // while 123 stays "123".
                        var candidateName = (item.Change.DesiredName ?? "").Replace("{TypeMark}", prefix + number.ToString("00"));
                        // If the candidate leaves the name unchanged, it is free only when the
                        // current name did not clash.
                        if (string.Equals(candidateName, desiredNow, StringComparison.Ordinal)) { free = !duplicateName; break; }
                        free = !new FilteredElementCollector(doc).OfClass(item.Type.GetType()).Cast<ElementType>().Any(other => other.Id != item.Type.Id && placed.Contains(other.Id) && string.Equals(other.Name, candidateName, StringComparison.OrdinalIgnoreCase));
                        if (free) break;
                    }
                    if (!free) throw new InvalidOperationException("No free Type Mark and type name found.");
                }
                // A kept number is also recorded, so later items with the same prefix treat it as
                // taken.
                allocated[prefix].Add(number);
                if (!keep)
                {
                    var value = prefix + number.ToString("00");
                    if (!mark.Set(value)) throw new InvalidOperationException("Could not set Type Mark.");
                }
                item.Row.ReadBackTypeMark = mark.AsString() ?? "";
                // This reports whether the mark was a duplicate before this run, whether or not it
                // was kept.
                item.Row.DuplicateFixed = duplicateMark;
                if (item.Source.Category?.Id.Value == (long)BuiltInCategory.OST_Doors || item.Source.Category?.Id.Value == (long)BuiltInCategory.OST_Windows)
                {
                    // The kind is the prefix with trailing hyphens removed, so "SD-" gives "SD".
                    // Each parameter is looked up on the type first, then on the source element.
                    var kind = prefix.TrimEnd('-');
                    var kindParam = item.Type.LookupParameter("建具 種類") ?? item.Source.LookupParameter("建具 種類");
                    var numberParam = item.Type.LookupParameter("建具 番号") ?? item.Source.LookupParameter("建具 番号");
                    WriteString(kindParam, kind);
                    WriteString(numberParam, number.ToString("00"));
                    item.Row.DoorKind = kindParam?.AsString() ?? "";
                    item.Row.DoorNumber = numberParam?.AsString() ?? "";
                }
                item.Row.Status = "Applied";
            }
            // In preview mode every Set has already run and the rows hold the values read back;
            // the rollback then undoes them.
            if (request.PreviewOnly)
            {
                if (transaction.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Rollback failed.");
                result.TransactionOutcome = "RolledBack";
            }
            else
            {
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Commit failed.");
                result.TransactionOutcome = "Committed";
            }
        }
        catch (Exception exception)
        {
            // The rollback is attempted only while the transaction is still started. Read-back
            // marks are reset to their before values, and rows already marked Applied become
            // Failed too.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            result.Error = exception.Message;
            result.TransactionOutcome = "Failed";
            foreach (var item in planned) { item.Row.Status = "Failed"; item.Row.Reason = exception.Message; item.Row.ReadBackTypeMark = item.Row.BeforeTypeMark; }
        }
        Count(result);
        // If every row was skipped, the result is not a success.
        result.Success = result.Failed == 0 && result.Succeeded > 0;
        return result;
    }

    private static void WriteString(Parameter? p, string value)
    {
        // A missing, read-only or non-string parameter is skipped silently. An unchanged value is
        // not rewritten.
        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String || string.Equals(p.AsString(), value, StringComparison.Ordinal)) return;
        if (!p.Set(value)) throw new InvalidOperationException("Could not synchronize door/window parameter.");
    }

    /// <summary>
    /// An "Applied" row counts as succeeded and a "Failed" row as failed. Any other status,
    /// including "Conflict" and no status, counts as skipped. Counts add to the existing totals.
    /// </summary>
    private static void Count(AQPropertiesTypeMarkResult result)
    {
        foreach (var row in result.Types)
        {
            if (row.Status == "Applied") result.Succeeded++;
            else if (row.Status == "Failed") result.Failed++;
            else result.Skipped++;
        }
    }
}

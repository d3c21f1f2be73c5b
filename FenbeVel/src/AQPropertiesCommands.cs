/*
 * Renames Revit element types in one transaction, or as a preview that is rolled back. The engine
 * first runs a read-only pass that resolves each change to its type, checks it and builds a plan.
 * Only planned items enter the transaction. If another unplaced type already holds the desired
 * name, that holder is renamed to a free "(copy)" name and has its Type Mark and two symbol
 * parameters cleared first. Every row is then tallied into the result counts.
 */
using System; using System.Collections.Generic; using System.Linq; using Autodesk.Revit.DB;
namespace FenbeVel {
 /// <summary>
 /// One requested change per element; the engine reads ElementIdValue, DesiredName and an optional
 /// expected-before value that guards against stale input.
 /// </summary>
 public sealed class AQPropertiesTypeMarkChange {
  public long ElementIdValue { get; set; }
  public string CategoryName { get; set; } = ""; public bool AutoMode { get; set; }
  public string Prefix { get; set; } = ""; public bool ForceNew { get; set; }
  public string DesiredName { get; set; } = ""; public string? ExpectedBeforeTypeMark { get; set; }
 }
 public sealed class AQPropertiesTypeMarkRequest {
  public string ExpectedDocumentCreationGuid { get; set; } = "";
  public List<AQPropertiesTypeMarkChange> Changes { get; set; } = new();
  /// <summary>
  /// Defaults to true, so a request that omits it only previews and leaves the document unchanged.
  /// </summary>
  public bool PreviewOnly { get; set; } = true;
 }
 public sealed class AQPropertiesTypeMarkRow {
  public long ElementIdValue { get; set; } public long TypeIdValue { get; set; }
  public string BeforeTypeMark { get; set; } = ""; public string ReadBackTypeMark { get; set; } = "";
  /// <summary>
  /// Rows start as "Skipped", so any row the engine leaves before setting a status counts as
  /// skipped.
  /// </summary>
  public string Status { get; set; } = "Skipped"; public string Reason { get; set; } = "";
  public string DoorKind { get; set; } = ""; public string DoorNumber { get; set; } = "";
  public bool DuplicateFixed { get; set; }
 }
 public sealed class AQPropertiesTypeMarkResult {
  public bool Success { get; set; } public int Succeeded { get; set; } public int Skipped { get; set; } public int Failed { get; set; }
  public string TransactionOutcome { get; set; } = "None";
  public List<AQPropertiesTypeMarkRow> Types { get; set; } = new(); public string Error { get; set; } = "";
 }
 public static class AQPropertiesRenameEngine {
  public static AQPropertiesRenameResult Execute(Document doc, AQPropertiesRenameRequest request) {
   // Refuses to run inside an open transaction or against a different document. The GUID
   // comparison ignores case.
   AQPropertiesRenameResult result = new(); if (doc == null || request == null || doc.IsModifiable || string.IsNullOrWhiteSpace(request.ExpectedDocumentCreationGuid) || !string.Equals(doc.CreationGUID.ToString(), request.ExpectedDocumentCreationGuid, StringComparison.OrdinalIgnoreCase)) { result.Error = "Document GUID mismatch, null input or active transaction."; return result; } if (request.Changes == null || request.Changes.Count == 0) { result.Error = "No changes."; return result; }
   // Collects the type ids used by placed instances, so a name holder that is in use is reported
   // as a conflict rather than evicted.
   var placed = new HashSet<ElementId>(); foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType()) { ElementId id = e.GetTypeId(); if (id != ElementId.InvalidElementId) placed.Add(id); } var handled = new HashSet<long>(); var plan = new List<(ElementType type, ElementType? existing, AQPropertiesRenameRow row)>();
   // Accepts either an instance id or a type id. A type listed twice is planned once. Names are
   // compared case-insensitively, so "Door" to "door" is "Unchanged". The holder search covers the
   // same family's symbols for family types, or all types of the same class otherwise.
   foreach (AQPropertiesRenameChange change in request.Changes) { result.Requested++; var row = new AQPropertiesRenameRow { ElementIdValue = change?.ElementIdValue ?? 0, DesiredName = change?.DesiredName ?? "" }; result.Types.Add(row); Element? e = change != null && change.ElementIdValue > 0 ? doc.GetElement(new ElementId(change.ElementIdValue)) : null; ElementType? t = e as ElementType ?? (e == null ? null : doc.GetElement(e.GetTypeId()) as ElementType); if (t == null) { row.Reason = "Type missing."; continue; } row.TypeIdValue = t.Id.Value; row.BeforeName = t.Name ?? ""; row.ReadBackName = row.BeforeName; if (!handled.Add(row.TypeIdValue)) { row.Reason = "Repeated type; handled once."; continue; } if (change!.ExpectedBeforeName != null && !string.Equals(change.ExpectedBeforeName, row.BeforeName, StringComparison.Ordinal)) { row.Status = "Conflict"; row.Reason = "Expected-before name mismatch."; continue; } if (string.IsNullOrWhiteSpace(row.DesiredName)) { row.Reason = "Desired name missing."; continue; } if (string.Equals(row.BeforeName, row.DesiredName, StringComparison.OrdinalIgnoreCase)) { row.Status = "Unchanged"; continue; } var family = t is FamilySymbol fs ? fs.Family : null; ElementType? existing = (family != null ? family.GetFamilySymbolIds().Select(id => doc.GetElement(id) as ElementType).Where(other => other != null).Cast<ElementType>() : new FilteredElementCollector(doc).OfClass(t.GetType()).Cast<ElementType>()).FirstOrDefault(other => other.Id != t.Id && string.Equals(other.Name, row.DesiredName, StringComparison.OrdinalIgnoreCase)); if (existing != null && placed.Contains(existing.Id)) { row.Status = "Conflict"; row.Reason = "Desired name held by a placed type."; continue; } plan.Add((t, existing, row)); }
   // With nothing planned, no transaction opens. Success then needs at least one "Unchanged" row
   // and no failures.
   if (plan.Count == 0) { result.TransactionOutcome = "ReadOnly"; Count(result); result.Success = result.Failed == 0 && result.Succeeded > 0; return result; }
   using (Transaction tx = new(doc, "FenbeVel Rename Properties Types")) { try { if (tx.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction did not start."); foreach (var item in plan) {
      // The candidate name grows until it is unused. For "D1" it tries "D1 (copy)", then "D1 (copy
      // 2)". Clearing the holder's marks keeps it from sharing them with the renamed type.
      if (item.existing != null) { string candidate; int n = 1; do { candidate = item.row.DesiredName + " (copy" + (n == 1 ? "" : " " + n) + ")"; n++; } while (new FilteredElementCollector(doc).OfClass(item.existing.GetType()).Cast<ElementType>().Any(other => other.Id != item.existing.Id && string.Equals(other.Name, candidate, StringComparison.OrdinalIgnoreCase))); item.existing.Name = candidate; Parameter? mark = item.existing.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK); if (mark != null && !mark.IsReadOnly && mark.StorageType == StorageType.String && !string.IsNullOrEmpty(mark.AsString()) && !mark.Set("")) throw new InvalidOperationException("Could not clear unused holder Type Mark."); ClearSymbol(item.existing.LookupParameter("建具 種類")); ClearSymbol(item.existing.LookupParameter("建具 番号")); item.row.EvictedTypeIdValue = item.existing.Id.Value; }
      // Renaming the holder first frees the desired name. A read-back that differs, even only in
      // case, aborts the whole batch.
      item.type.Name = item.row.DesiredName; item.row.ReadBackName = item.type.Name; if (!string.Equals(item.row.ReadBackName, item.row.DesiredName, StringComparison.Ordinal)) throw new InvalidOperationException("Rename read-back mismatch."); item.row.Status = "Applied"; }
     // On any exception, every planned row is marked "Failed" and its read-back name and evicted
     // id are reset. Rows that were skipped or in conflict keep their status.
     if (request.PreviewOnly) { if (tx.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Rollback failed."); result.TransactionOutcome = "RolledBack"; } else { if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Commit failed."); result.TransactionOutcome = "Committed"; } } catch (Exception ex) { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); result.Error = ex.Message; result.TransactionOutcome = "Failed"; foreach (var item in plan) { item.row.Status = "Failed"; item.row.ReadBackName = item.row.BeforeName; item.row.Reason = ex.Message; item.row.EvictedTypeIdValue = 0; } } }
   // A rolled-back preview can still report Success, because "Applied" rows count as succeeded.
   Count(result); result.Success = result.Failed == 0 && result.Error.Length == 0 && result.Succeeded > 0; return result;
  }
  /// <summary>
  /// Applied and Unchanged count as succeeded. Failed counts as failed. Every other status,
  /// including Conflict, counts as skipped.
  /// </summary>
  static void Count(AQPropertiesRenameResult result) { foreach (var item in result.Types) if (item.Status == "Applied" || item.Status == "Unchanged") result.Succeeded++; else if (item.Status == "Failed") result.Failed++; else result.Skipped++; }
  /// <summary>
  /// Missing, read-only, non-string or already empty parameters are left alone. Only a rejected Set
  /// throws, which fails the batch.
  /// </summary>
  static void ClearSymbol(Parameter? p) { if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String && !string.IsNullOrEmpty(p.AsString()) && !p.Set("")) throw new InvalidOperationException("Could not clear unused holder symbol."); }
 }
}

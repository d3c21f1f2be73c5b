/*
 * Checks and writes the Mark text parameter of materials, following the same guard, screen, write,
 * read-back and commit-or-rollback path as the layers engine. Each row also reports how many
 * element types reference the material, counted by CountTypesUsingMaterial. Changes are keyed by
 * material id, and an optional expected current mark guards against stale edits. In the
 * transaction a mark is set only when it differs, then always read back and compared. Any
 * exception rolls back everything and marks all accepted rows Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel {
    /// <summary>
    /// A null ExpectedBeforeMark disables the conflict check, and a null Mark is written and
    /// compared as an empty string.
    /// </summary>
    public sealed class AQPropertiesMaterialMarkChange {
        public long MaterialIdValue { get; set; }
        public string ExpectedBeforeMark { get; set; }
        public string Mark { get; set; } = "";
    }

    public sealed class AQPropertiesMaterialsRequest {
        public string ExpectedDocumentCreationGuid { get; set; } = "";
        public List<AQPropertiesMaterialMarkChange> Changes { get; set; } = new List<AQPropertiesMaterialMarkChange>();
        public bool PreviewOnly { get; set; } = true;
    }

    public sealed class AQPropertiesMaterialRow {
        public long MaterialIdValue { get; set; }
        public string BeforeMark { get; set; } = "";
        public string ReadBackMark { get; set; } = "";
        public int TypesUsingMaterial { get; set; }
        public string Status { get; set; } = "Skipped";
        public string Reason { get; set; } = "";
    }

    public sealed class AQPropertiesMaterialsResult {
        public bool Success { get; set; }
        public int Succeeded { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public string TransactionOutcome { get; set; } = "None";
        public string Error { get; set; } = "";
        public List<AQPropertiesMaterialRow> Materials { get; set; } = new List<AQPropertiesMaterialRow>();
    }

    public static class AQPropertiesMaterialsEngine {
        public static AQPropertiesMaterialsResult Execute(Document doc, AQPropertiesMaterialsRequest request) {
            AQPropertiesMaterialsResult result = new AQPropertiesMaterialsResult();
            if (doc == null || request == null || doc.IsModifiable || request.Changes == null
                || string.IsNullOrWhiteSpace(request.ExpectedDocumentCreationGuid)
                || !string.Equals(doc.CreationGUID.ToString(), request.ExpectedDocumentCreationGuid,
                    StringComparison.OrdinalIgnoreCase)) {
                result.Error = "Document, transaction or GUID mismatch.";
                return result;
            }
            // A repeated material id is skipped, so each material's mark is written at most once.
            HashSet<long> targetKeys = new HashSet<long>();
            List<(Parameter Mark, AQPropertiesMaterialMarkChange Change, AQPropertiesMaterialRow Row)> accepted =
                new List<(Parameter, AQPropertiesMaterialMarkChange, AQPropertiesMaterialRow)>();
            foreach (AQPropertiesMaterialMarkChange change in request.Changes) {
                AQPropertiesMaterialRow row = new AQPropertiesMaterialRow {
                    MaterialIdValue = change?.MaterialIdValue ?? 0
                };
                result.Materials.Add(row);
                if (change == null || !targetKeys.Add(change.MaterialIdValue)) { row.Reason = "Repeated or null change."; continue; }
                Material material = change.MaterialIdValue > 0 ? doc.GetElement(new ElementId(change.MaterialIdValue)) as Material : null;
                if (material == null) { row.Reason = "Material missing."; continue; }
                // Looks up the parameter named "Mark" first and falls back to the built-in model
                // mark; only a writable string parameter is accepted.
                Parameter mark = material.LookupParameter("Mark")
                    ?? material.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (mark == null || mark.IsReadOnly || mark.StorageType != StorageType.String) {
                    row.Reason = "Writable Material Mark missing."; continue;
                }
                // An unset mark reads as an empty string, so an ExpectedBeforeMark of "" matches
                // it.
                row.BeforeMark = mark.AsString() ?? ""; row.ReadBackMark = row.BeforeMark;
                // Computed before the conflict check, so Conflict rows also carry the count; each
                // call scans every element type in the document.
                row.TypesUsingMaterial = CountTypesUsingMaterial(doc, material.Id);
                // The comparison is ordinal, so a difference in case counts as a conflict.
                if (change.ExpectedBeforeMark != null
                        && !string.Equals(change.ExpectedBeforeMark, row.BeforeMark, StringComparison.Ordinal)) {
                    row.Status = "Conflict"; row.Reason = "Expected-before Material Mark mismatch.";
                    continue;
                }
                // Unlike the layers engine, a change equal to the current mark is still accepted,
                // opens the transaction and counts as Applied.
                accepted.Add((mark, change, row));
            }
            if (accepted.Count == 0) { result.TransactionOutcome = "ReadOnly"; Count(result); return result; }
            using (Transaction tx = new Transaction(doc, "FenbeVel Material Mark Properties")) {
                try {
                    if (tx.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction did not start.");
                    foreach (var item in accepted) {
                        // Skips Set when the value is unchanged, and a failed Set throws, which
                        // fails the whole batch.
                        if (!string.Equals(item.Row.BeforeMark, item.Change.Mark, StringComparison.Ordinal)) {
                            if (!item.Mark.Set(item.Change.Mark ?? "")) throw new InvalidOperationException("Material Mark Set failed.");
                        }
                        item.Row.ReadBackMark = item.Mark.AsString() ?? "";
                        // The read-back must exactly equal the requested mark, so a value the
                        // parameter alters on write makes the batch fail.
                        if (!string.Equals(item.Row.ReadBackMark, item.Change.Mark ?? "", StringComparison.Ordinal))
                            throw new InvalidOperationException("Material Mark read-back mismatch.");
                        item.Row.Status = "Applied";
                    }
                    if (request.PreviewOnly) {
                        if (tx.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Rollback failed.");
                        result.TransactionOutcome = "RolledBack";
                    } else {
                        if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Commit failed.");
                        result.TransactionOutcome = "Committed";
                    }
                } catch (Exception ex) {
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    result.Error = ex.Message; result.TransactionOutcome = "Failed";
                    // All accepted rows are reset to their before marks because the rollback undid
                    // every write.
                    foreach (var item in accepted) {
                        item.Row.Status = "Failed";
                        item.Row.ReadBackMark = item.Row.BeforeMark;
                        item.Row.Reason = ex.Message;
                    }
                }
            }
            Count(result); result.Success = result.Failed == 0 && result.Succeeded > 0; return result;
        }

        /// <summary>
        /// Counts each element type once if any compound layer uses the material or any ElementId
        /// parameter holds its id; parameters are checked only when no layer matched.
        /// </summary>
        internal static int CountTypesUsingMaterial(Document doc, ElementId materialId) {
            int count = 0;
            foreach (ElementType type in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()) {
                bool use = false;
                HostObjAttributes host = type as HostObjAttributes;
                if (host != null) {
                    CompoundStructure structure = host.GetCompoundStructure();
                    use = structure != null && structure.GetLayers().Any(layer => layer.MaterialId == materialId);
                }
                if (!use) {
                    foreach (Parameter parameter in type.Parameters) {
                        if (parameter.StorageType == StorageType.ElementId && parameter.AsElementId() == materialId) {
                            use = true; break;
                        }
                    }
                }
                if (use) count++;
            }
            return count;
        }

        /// <summary>
        /// Conflict rows are counted as Skipped, and counters are added to, so this runs once per
        /// result.
        /// </summary>
        private static void Count(AQPropertiesMaterialsResult result) {
            foreach (AQPropertiesMaterialRow row in result.Materials) {
                if (row.Status == "Applied") result.Succeeded++;
                else if (row.Status == "Failed") result.Failed++;
                else result.Skipped++;
            }
        }
    }
}

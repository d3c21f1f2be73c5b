/*
 * Checks and applies requested material and width edits to single layers of host types' compound
 * structures, then reports one row per request. Execute first rejects the call unless the document
 * has no open transaction and its creation GUID matches the request. It then screens each change
 * against the live layer and keeps only those that pass. Accepted changes are written in one
 * transaction, and each is read back and compared. Preview requests are rolled back and others
 * committed; any exception rolls back the whole batch and marks every accepted row Failed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel {
    /// <summary>
    /// Expected* values describe the layer as the caller last saw it and guard against stale edits,
    /// with a null ExpectedThicknessMm skipping the width check. MaterialIdValue and ThicknessMm
    /// are the new values, and null leaves that property unchanged.
    /// </summary>
    public sealed class AQPropertiesLayerChange {
        public long ExpectedTypeIdValue { get; set; }
        public int ExpectedLayerCount { get; set; }
        public int LayerIndex { get; set; }
        public long ExpectedMaterialIdValue { get; set; }
        public double? ExpectedThicknessMm { get; set; }
        public long? MaterialIdValue { get; set; }
        public double? ThicknessMm { get; set; }
    }

    public sealed class AQPropertiesLayersRequest {
        public string ExpectedDocumentCreationGuid { get; set; } = "";
        public List<AQPropertiesLayerChange> Changes { get; set; } = new List<AQPropertiesLayerChange>();
        /// <summary>
        /// Defaults to true, so a caller must set it to false before anything is committed.
        /// </summary>
        public bool PreviewOnly { get; set; } = true;
    }

    /// <summary>
    /// Execute sets Status to Skipped, Conflict, Applied or Failed; ReadBack values start as copies
    /// of the Before values and differ only after a write.
    /// </summary>
    public sealed class AQPropertiesLayerRow {
        public long TypeIdValue { get; set; }
        public int LayerIndex { get; set; }
        public long BeforeMaterialIdValue { get; set; }
        public long ReadBackMaterialIdValue { get; set; }
        public double BeforeThicknessMm { get; set; }
        public double ReadBackThicknessMm { get; set; }
        public string Status { get; set; } = "Skipped";
        public string Reason { get; set; } = "";
    }

    public sealed class AQPropertiesLayersResult {
        public bool Success { get; set; }
        public int Succeeded { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public string TransactionOutcome { get; set; } = "None";
        public string Error { get; set; } = "";
        public List<AQPropertiesLayerRow> Layers { get; set; } = new List<AQPropertiesLayerRow>();
    }

    public static class AQPropertiesLayersEngine {
        public static AQPropertiesLayersResult Execute(Document doc, AQPropertiesLayersRequest request) {
            AQPropertiesLayersResult result = new AQPropertiesLayersResult();
            // IsModifiable being true means a transaction is already open, and Execute needs to
            // open its own; the GUID comparison ignores case.
            if (doc == null || request == null || doc.IsModifiable || request.Changes == null
                || string.IsNullOrWhiteSpace(request.ExpectedDocumentCreationGuid)
                || !string.Equals(doc.CreationGUID.ToString(), request.ExpectedDocumentCreationGuid, StringComparison.OrdinalIgnoreCase)) {
                result.Error = "Document, transaction or GUID mismatch.";
                return result;
            }
            // Keyed by type id and layer index, so a second change for the same layer, e.g. two
            // for layer 0 of type 1234, is skipped and each layer is written at most once.
            HashSet<(long, int)> targetKeys = new HashSet<(long, int)>();
            List<(HostObjAttributes Type, AQPropertiesLayerChange Change, AQPropertiesLayerRow Row)> accepted =
                new List<(HostObjAttributes, AQPropertiesLayerChange, AQPropertiesLayerRow)>();
            foreach (AQPropertiesLayerChange change in request.Changes) {
                // A null change still gets a row, with TypeIdValue 0 and LayerIndex -1, so rows
                // line up one-to-one with request.Changes.
                AQPropertiesLayerRow row = new AQPropertiesLayerRow { TypeIdValue = change?.ExpectedTypeIdValue ?? 0, LayerIndex = change?.LayerIndex ?? -1 };
                result.Layers.Add(row);
                if (change == null || !targetKeys.Add((change.ExpectedTypeIdValue, change.LayerIndex))) { row.Reason = "Null or repeated layer target."; continue; }
                // Non-positive ids skip the lookup, and like non-host elements or types without a
                // compound structure they end as "Compound type missing."
                HostObjAttributes type = change.ExpectedTypeIdValue > 0
                    ? doc.GetElement(new ElementId(change.ExpectedTypeIdValue)) as HostObjAttributes : null;
                CompoundStructure structure = type?.GetCompoundStructure();
                if (structure == null) { row.Reason = "Compound type missing."; continue; }
                IList<CompoundStructureLayer> layers = structure.GetLayers();
                // The layer count must match as well as the index range, so the index still points
                // at the layer the caller saw.
                if (change.ExpectedLayerCount != layers.Count || change.LayerIndex < 0 || change.LayerIndex >= layers.Count) { row.Status = "Conflict"; row.Reason = "Layer count or index mismatch."; continue; }
                CompoundStructureLayer current = layers[change.LayerIndex];
                row.BeforeMaterialIdValue = current.MaterialId.Value; row.ReadBackMaterialIdValue = row.BeforeMaterialIdValue;
                // Width is held in feet, and 304.8 converts it to millimetres, e.g. 0.5 ft gives
                // 152.4 mm.
                row.BeforeThicknessMm = current.Width * 304.8; row.ReadBackThicknessMm = row.BeforeThicknessMm;
                // Width matches within 0.001 mm, while material ids must match exactly.
                if (row.BeforeMaterialIdValue != change.ExpectedMaterialIdValue || (change.ExpectedThicknessMm.HasValue
                        && Math.Abs(row.BeforeThicknessMm - change.ExpectedThicknessMm.Value) > 0.001)) {
                    row.Status = "Conflict"; row.Reason = "Expected layer identity or width mismatch."; continue;
                }
                // Zero thickness passes; NaN, infinite or negative values leave the row Skipped
                // rather than Conflict.
                if (change.ThicknessMm.HasValue && (double.IsNaN(change.ThicknessMm.Value)
                        || double.IsInfinity(change.ThicknessMm.Value) || change.ThicknessMm.Value < 0)) {
                    row.Reason = "Invalid thickness."; continue;
                }
                // A value equal to the invalid element id skips the lookup, so the layer's
                // material is set to that invalid id.
                if (change.MaterialIdValue.HasValue && change.MaterialIdValue.Value != ElementId.InvalidElementId.Value
                        && !(doc.GetElement(new ElementId(change.MaterialIdValue.Value)) is Material)) {
                    row.Reason = "Requested material missing."; continue;
                }
                if (!change.MaterialIdValue.HasValue && !change.ThicknessMm.HasValue) { row.Reason = "No layer changes."; continue; }
                accepted.Add((type, change, row));
            }
            // When nothing is accepted, no transaction is opened and the outcome is ReadOnly.
            if (accepted.Count == 0) { result.TransactionOutcome = "ReadOnly"; Count(result); return result; }
            using (Transaction tx = new Transaction(doc, "FenbeVel Compound Layers")) {
                try {
                    if (tx.Start() != TransactionStatus.Started) throw new InvalidOperationException("Transaction did not start.");
                    foreach (var item in accepted) {
                        // The structure is fetched again for each item, so an earlier write to
                        // another layer of the same type is kept rather than overwritten.
                        CompoundStructure structure = item.Type.GetCompoundStructure();
                        IList<CompoundStructureLayer> layers = structure.GetLayers();
                        CompoundStructureLayer layer = layers[item.Change.LayerIndex];
                        if (item.Change.MaterialIdValue.HasValue) layer.MaterialId = new ElementId(item.Change.MaterialIdValue.Value);
                        if (item.Change.ThicknessMm.HasValue) layer.Width = item.Change.ThicknessMm.Value / 304.8;
                        structure.SetLayers(layers);
                        item.Type.SetCompoundStructure(structure);
                        // Reading from a fresh GetCompoundStructure checks what the type actually
                        // stored; any mismatch throws and fails the whole batch.
                        CompoundStructureLayer after = item.Type.GetCompoundStructure().GetLayers()[item.Change.LayerIndex];
                        item.Row.ReadBackMaterialIdValue = after.MaterialId.Value; item.Row.ReadBackThicknessMm = after.Width * 304.8;
                        if ((item.Change.MaterialIdValue.HasValue && item.Row.ReadBackMaterialIdValue != item.Change.MaterialIdValue.Value)
                                || (item.Change.ThicknessMm.HasValue && Math.Abs(item.Row.ReadBackThicknessMm - item.Change.ThicknessMm.Value) > 0.001))
                            throw new InvalidOperationException("Layer read-back mismatch.");
                        item.Row.Status = "Applied";
                    }
                    // Rows stay Applied after a preview rollback, so in preview Applied means the
                    // change was written and read back before being undone.
                    if (request.PreviewOnly) { if (tx.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Rollback failed."); result.TransactionOutcome = "RolledBack"; }
                    else { if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Commit failed."); result.TransactionOutcome = "Committed"; }
                } catch (Exception ex) {
                    // Rolls back only while the transaction is still open, e.g. when a read-back
                    // check throws partway through.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    result.Error = ex.Message; result.TransactionOutcome = "Failed";
                    // Every accepted row, including rows already marked Applied, becomes Failed,
                    // and its read-back values are reset because the rollback undid all writes.
                    foreach (var item in accepted) { item.Row.Status = "Failed"; item.Row.Reason = ex.Message; item.Row.ReadBackMaterialIdValue = item.Row.BeforeMaterialIdValue; item.Row.ReadBackThicknessMm = item.Row.BeforeThicknessMm; }
                }
            }
            // Success requires no failures and at least one applied row, so a request where every
            // row is skipped reports false.
            Count(result); result.Success = result.Failed == 0 && result.Succeeded > 0; return result;
        }

        /// <summary>
        /// Conflict rows are counted as Skipped; counters are added to, not reset, so this runs
        /// once per result.
        /// </summary>
        private static void Count(AQPropertiesLayersResult result) {
            foreach (AQPropertiesLayerRow row in result.Layers) {
                if (row.Status == "Applied") result.Succeeded++;
                else if (row.Status == "Failed") result.Failed++;
                else result.Skipped++;
            }
        }
    }
}

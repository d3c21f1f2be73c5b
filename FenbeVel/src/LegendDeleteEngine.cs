/*
 * Deletes legend components by id inside one transaction, giving each delete its own
 * subtransaction so a failure rolls back alone. Each id is recorded as deleted or as failed with a
 * message. Deletions are only counted once the outer commit succeeds and the element is really
 * gone. LegendDocumentGuard checks that two document handles are valid and equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public sealed class LegendDeleteRequest
    {
        /// <summary>
        /// Compared with the document's CreationGUID string. A null value never matches, so the
        /// request is rejected.
        /// </summary>
        public string? ExpectedDocumentCreationGuid { get; set; }
        public List<long> LegendIds { get; set; } = new();
    }

    public sealed class LegendDeleteResult
    {
        /// <summary>
        /// Execute replaces this with "Rejected", "Failed" or the name of the outer transaction's
        /// final status.
        /// </summary>
        public string TransactionOutcome { get; set; } = "ReadOnly";
        public List<long> DeletedIds { get; } = new();
        public Dictionary<long, string> Failures { get; } = new();
    }

    public static class LegendDeleteEngine
    {
        public static LegendDeleteResult Execute(Document? doc, LegendDeleteRequest request)
        {
            var result = new LegendDeleteResult();
            // IsModifiable means a transaction is already open, so a new one could not start. That
            // case is rejected along with read-only or mismatched documents.
            if (doc == null
                || request == null
                || !doc.IsValidObject
                || doc.CreationGUID.ToString() != request.ExpectedDocumentCreationGuid
                || doc.IsReadOnly
                || doc.IsModifiable)
            {
                result.TransactionOutcome = "Rejected";
                return result;
            }

            var pendingDeletes = new List<long>();
            using var transaction = new Transaction(doc, "FenbeVel Delete Orphan Legends");
            if (transaction.Start() != TransactionStatus.Started)
            {
                result.TransactionOutcome = "Failed";
                return result;
            }

            // A null list is treated as empty, and duplicate ids are handled only once.
            foreach (var id in (request.LegendIds ?? new List<long>()).Distinct())
            {
                var element = doc.GetElement(new ElementId(id));
                // A missing element has a null category, so it falls into this failure too.
                if (element?.Category?.Id.Value != (long)BuiltInCategory.OST_LegendComponents)
                {
                    result.Failures[id] = "Không còn là Legend Component hợp lệ.";
                    continue;
                }

                using var subTransaction = new SubTransaction(doc);
                try
                {
                    subTransaction.Start();
                    doc.Delete(element.Id);
                    // Ids are only held as pending here, because the outer commit can still fail
                    // or undo them.
                    if (subTransaction.Commit() == TransactionStatus.Committed)
                    {
                        pendingDeletes.Add(id);
                    }
                    else
                    {
                        result.Failures[id] = "Không commit được thao tác xóa.";
                    }
                }
                catch (Exception ex)
                {
                    // Rolls back only a subtransaction that is still open, since the exception may
                    // come after Commit.
                    if (subTransaction.GetStatus() == TransactionStatus.Started)
                    {
                        subTransaction.RollBack();
                    }
                    result.Failures[id] = ex.Message;
                }
            }

            // The outer transaction is committed even when every delete failed.
            var outcome = transaction.Commit();
            result.TransactionOutcome = outcome.ToString();
            if (outcome == TransactionStatus.Committed)
            {
                foreach (var id in pendingDeletes)
                {
                    // Each pending id is checked again after the commit so that DeletedIds lists
                    // only elements that are truly gone.
                    if (doc.GetElement(new ElementId(id)) == null)
                    {
                        result.DeletedIds.Add(id);
                    }
                    else
                    {
                        result.Failures[id] = "Legend vẫn tồn tại sau commit.";
                    }
                }
            }

            return result;
        }
    }

    public static class LegendDocumentGuard
    {
        public static bool IsExpectedDocument(Document? expected, Document? actual)
        {
            return expected != null
                && actual != null
                && expected.IsValidObject
                && actual.IsValidObject
                && Equals(expected, actual);
        }
    }
}

using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    /// <summary>
    /// Reads a document's CAD imports and links as ImportItemRow rows and deletes or reloads them.
    /// Runs in Revit's API context.
    /// </summary>
    public static class ImportManagerEngine
    {
        /// <summary>The status filter entry that shows every row.</summary>
        public const string StatusAll = "All";

        public static List<ImportItemRow> CollectRows(Document doc)
        {
            // A view placed on a sheet names that sheet; the first viewport found wins.
            var sheetOfView = new Dictionary<ElementId, ViewSheet>();
            foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
            {
                if (doc.GetElement(vp.SheetId) is ViewSheet sheet && !sheetOfView.ContainsKey(vp.ViewId))
                    sheetOfView[vp.ViewId] = sheet;
            }

            var rows = new List<ImportItemRow>();
            foreach (ImportInstance import in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                ElementId typeId = import.GetTypeId();
                string typeName = doc.GetElement(typeId)?.Name ?? string.Empty;

                // Only links carry an external path; imports live inside the model.
                string fullPath = string.Empty;
                string externalStatus = string.Empty;
                if (import.IsLinked && ExternalFileUtils.IsExternalFileReference(doc, typeId))
                {
                    ExternalFileReference reference = ExternalFileUtils.GetExternalFileReference(doc, typeId);
                    fullPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath()) ?? string.Empty;
                    externalStatus = reference.GetLinkedFileStatus().ToString();
                }

                string fileName = !string.IsNullOrWhiteSpace(fullPath) ? Path.GetFileName(fullPath) : typeName;
                string extension = Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();

                View ownerView = doc.GetElement(import.OwnerViewId) as View;
                ViewSheet ownerSheet = ownerView as ViewSheet;
                if (ownerSheet == null && ownerView != null)
                    sheetOfView.TryGetValue(ownerView.Id, out ownerSheet);

                rows.Add(ImportItemRow.Create(
                    import.Id,
                    typeId,
                    fileName,
                    extension,
                    typeName,
                    import.IsLinked,
                    import.ViewSpecific ? "View-specific" : "Model",
                    ownerView?.Name ?? string.Empty,
                    ownerSheet != null ? $"{ownerSheet.SheetNumber} - {ownerSheet.Name}" : string.Empty,
                    fullPath,
                    !string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath),
                    externalStatus));
            }

            return rows.OrderBy(r => r.FileName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Search is a case-insensitive substring of the row's SearchBlob; the status filter is
        /// StatusAll (or empty) or one StatusBucket.
        /// </summary>
        public static bool Matches(ImportItemRow row, string search, string statusFilter)
        {
            if (!string.IsNullOrEmpty(statusFilter) && statusFilter != StatusAll && row.StatusBucket != statusFilter)
                return false;
            return string.IsNullOrWhiteSpace(search)
                || row.SearchBlob.IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Deletes the import instances in one transaction; returns how many were deleted.</summary>
        public static int DeleteImports(Document doc, ICollection<ElementId> importIds)
        {
            var existing = importIds.Where(id => doc.GetElement(id) is ImportInstance).ToList();
            if (existing.Count == 0) return 0;

            using (var tx = new Transaction(doc, "FenbeVel — Delete CAD Imports"))
            {
                tx.Start();
                doc.Delete(existing);
                tx.Commit();
            }
            return existing.Count;
        }

        /// <summary>Reloads each linked CAD type once, in one transaction; returns how many were reloaded.</summary>
        public static int ReloadLinks(Document doc, ICollection<ElementId> typeIds)
        {
            var types = typeIds.Distinct().Select(doc.GetElement).OfType<CADLinkType>()
                .Where(t => ExternalFileUtils.IsExternalFileReference(doc, t.Id)).ToList();
            if (types.Count == 0) return 0;

            using (var tx = new Transaction(doc, "FenbeVel — Reload CAD Links"))
            {
                tx.Start();
                foreach (CADLinkType type in types) type.Reload();
                tx.Commit();
            }
            return types.Count;
        }
    }
}

/*
 * Represents one CAD import or link as a row object for a WPF view. Create takes plain values
 * describing a single import, sorts it into a status bucket, and picks short and long status text
 * and a glyph. It then fills every property in one object initializer. LocationSummary and
 * SearchBlob are computed from the stored strings on each read.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;

#pragma warning disable CA1416

namespace FenbeVel
{
    /// <summary>
    /// Only IsSelected raises change notifications. Every other property is a plain auto-property
    /// set by Create, so later assignments to them will not refresh a bound view.
    /// </summary>
    public class ImportItemRow : ViewModelBase, IStatusBucket
    {
        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
        public ElementId ImportId { get; set; }
        public ElementId TypeId { get; set; }
        public bool FileExists { get; set; }

        public string FileName { get; set; } = string.Empty;
        public string FileExtension { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string ModeLabel { get; set; } = string.Empty;
        public string PlacementLabel { get; set; } = string.Empty;
        public string OwnerViewName { get; set; } = string.Empty;
        public string OwnerSheetName { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public string ExternalStatus { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the warning bucket, but Create overwrites it together with StatusText,
        /// StatusGlyph and StatusDetail.
        /// </summary>
        public string StatusBucket { get; set; } = AQStatusHelper.Warning;
        public string StatusText { get; set; } = string.Empty;
        public string StatusGlyph { get; set; } = string.Empty;
        public string StatusDetail { get; set; } = string.Empty;

        /// <summary>
        /// Prefers the sheet name over the view name, and falls back to PlacementLabel alone when
        /// both are blank or whitespace. For example, placement "Sheet" with sheet "A101" gives
        /// "Sheet | A101".
        /// </summary>
        public string LocationSummary => !string.IsNullOrWhiteSpace(OwnerSheetName)
            ? $"{PlacementLabel} | {OwnerSheetName}"
            : !string.IsNullOrWhiteSpace(OwnerViewName)
                ? $"{PlacementLabel} | {OwnerViewName}"
                : PlacementLabel;

        /// <summary>
        /// Joins ten text fields with " | ". Blank fields still contribute their separators, so the
        /// result is never empty, and one substring test covers all fields at once.
        /// </summary>
        public string SearchBlob =>
            string.Join(" | ",
                FileName,
                FileExtension,
                TypeName,
                ModeLabel,
                PlacementLabel,
                OwnerViewName,
                OwnerSheetName,
                FullPath,
                StatusText,
                ExternalStatus);

        public static ImportItemRow Create(
            ElementId importId,
            ElementId typeId,
            string fileName,
            string fileExtension,
            string typeName,
            bool isLinked,
            string placementLabel,
            string ownerViewName,
            string ownerSheetName,
            string fullPath,
            bool fileExists,
            string externalStatus)
        {
            string status;
            string visible;
            string detail;

            // Branch order matters. A linked row with a blank path fails this test and lands in
            // Unresolved even when fileExists is false. For example, isLinked true, fileExists
            // false and fullPath "" gives Error and "Unresolved".
            if (isLinked && !fileExists && !string.IsNullOrWhiteSpace(fullPath))
            {
                status = AQStatusHelper.Error;
                visible = "Missing";
                detail = $"Linked file not found: {fullPath}";
            }
            else if (isLinked && string.IsNullOrWhiteSpace(fullPath))
            {
                status = AQStatusHelper.Error;
                visible = "Unresolved";
                detail = string.IsNullOrWhiteSpace(externalStatus)
                    ? "Linked CAD file could not resolve its external path."
                    : $"Linked CAD file is unresolved. External status: {externalStatus}";
            }
            else if (isLinked)
            {
                // Reached only for linked rows whose path is non-blank and whose file exists, so
                // these are the only rows Create marks Ready.
                status = AQStatusHelper.Ready;
                visible = "Linked";
                detail = string.IsNullOrWhiteSpace(fullPath)
                    ? "Linked CAD file."
                    : $"Linked CAD file: {fullPath}";
            }
            else
            {
                // Embedded imports get the warning bucket whatever fileExists and fullPath hold.
                status = AQStatusHelper.Warning;
                visible = "Imported";
                detail = "Embedded CAD import. Not tracked as an external link.";
            }

            return new ImportItemRow
            {
                ImportId = importId,
                TypeId = typeId,
                FileName = fileName,
                FileExtension = fileExtension,
                TypeName = typeName,
                ModeLabel = isLinked ? "Link" : "Import",
                PlacementLabel = placementLabel,
                OwnerViewName = ownerViewName,
                OwnerSheetName = ownerSheetName,
                FullPath = fullPath,
                FileExists = fileExists,
                ExternalStatus = externalStatus,
                StatusBucket = status,
                StatusText = visible,
                StatusGlyph = AQStatusHelper.GlyphFor(status),
                StatusDetail = detail
            };
        }
    }
}

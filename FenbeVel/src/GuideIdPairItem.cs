/*
 * A bindable row that holds a status string, text fields and two element ids for a legend-side
 * item and an annotation-side item. The status is exposed unchanged as StatusText and is also
 * reduced to a Ready, Warning or Error bucket, which then picks the glyph. IsSelected stores the
 * row's check state through the base class SetProperty.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel
{
    public sealed class GuideIdPairItem : ViewModelBase, IStatusBucket
    {
        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        // IStatusBucket binders — Status stays the business value
        // (Linked/Unlinked/DuplicateLink/GuideIdMismatch/OrphanGuideId); StatusBucket maps every
        // value to Ready/Warning/Error; StatusGlyph gives the glyph for that bucket.
        public string StatusText => Status;

        /// <summary>
        /// Any status not listed here falls to Warning, including the empty string that Status
        /// starts with, so a new row shows Warning until Status is set.
        /// </summary>
        public string StatusBucket => Status switch
        {
            "Linked" => "Ready",
            "DuplicateLink" => "Warning",
            "GuideIdMismatch" => "Warning",
            "OrphanGuideId" => "Error",
            "Unlinked" => "Error",
            _ => "Warning"
        };

        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);

        public string Status { get; set; } = string.Empty;

        public string GuideId { get; set; } = string.Empty;

        public string LegendId { get; set; } = string.Empty;

        public string FamilyName { get; set; } = string.Empty;

        public string TypeName { get; set; } = string.Empty;

        public string AnnotationId { get; set; } = string.Empty;

        public string AnnotationFamilyName { get; set; } = string.Empty;

        public string AnnotationTypeName { get; set; } = string.Empty;

        public string StatusDetail { get; set; } = string.Empty;

        /// <summary>
        /// Both element ids start as InvalidElementId, so a row whose element was never assigned
        /// carries no usable id.
        /// </summary>
        public ElementId LegendElementId { get; set; } = ElementId.InvalidElementId;

        public ElementId AnnotationElementId { get; set; } = ElementId.InvalidElementId;
    }
}

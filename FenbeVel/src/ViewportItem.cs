/*
 * Row model for one sheet in a viewport-sync list. It holds the sheet's number, name, id and
 * browser folder, whether a matching viewport was found on that sheet, and that match's view name,
 * view type, detail number and position text. It also carries a three-part status (bucket, text,
 * detail) that the UI binds to through property-change notifications. A row can be selected only
 * while it has a match, and changing the bucket also refreshes the derived glyph.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// One viewport on a ViewSheet; implements <see cref="IStatusBucket"/> for shared status UI.
    /// </summary>
    public class ViewportItem : ViewModelBase, IStatusBucket
    {
        private bool _isSelected;
        private bool _hasMatch;
        private bool _isSourceSheet;
        /// <summary>
        /// Placeholder values shown until a match is found or a run writes a status; the match id
        /// starts invalid rather than null.
        /// </summary>
        private ElementId _matchedViewportId = ElementId.InvalidElementId;
        private string _matchedViewName = "None";
        private string _matchedViewTypeName = "None";
        private string _detailNumber = "-";
        private string _positionXText = "-";
        private string _positionYText = "-";
        private string _statusBucket = "Ready";
        private string _statusText = "Ready";
        private string _statusDetail = "Awaiting execution";

        public bool IsSelected
        {
            get => _isSelected;
            // Any attempt to select a row without a match stores false. The guard runs only when
            // IsSelected is written; changing HasMatch later does not re-check an existing
            // selection.
            set => SetProperty(ref _isSelected, value && HasMatch);
        }

        public string SheetNumber { get; init; }
        public string SheetName { get; init; }
        public ElementId SheetId { get; init; }

        /// <summary>Sheet TreeView folder (Collect by → second level) — Browser Organization.</summary>
        public string SheetCollection { get; init; }

        public bool HasMatch
        {
            get => _hasMatch;
            set => SetProperty(ref _hasMatch, value);
        }

        public bool IsSourceSheet
        {
            get => _isSourceSheet;
            set => SetProperty(ref _isSourceSheet, value);
        }

        public ElementId MatchedViewportId
        {
            get => _matchedViewportId;
            set => SetProperty(ref _matchedViewportId, value);
        }

        public string MatchedViewName
        {
            get => _matchedViewName;
            set => SetProperty(ref _matchedViewName, value);
        }

        public string MatchedViewTypeName
        {
            get => _matchedViewTypeName;
            set => SetProperty(ref _matchedViewTypeName, value);
        }

        public string DetailNumber
        {
            get => _detailNumber;
            set => SetProperty(ref _detailNumber, value);
        }

        public string PositionXText
        {
            get => _positionXText;
            set => SetProperty(ref _positionXText, value);
        }

        public string PositionYText
        {
            get => _positionYText;
            set => SetProperty(ref _positionYText, value);
        }

        public string StatusBucket
        {
            get => _statusBucket;
            set
            {
                // Change is raised for StatusGlyph only when the bucket value actually changed,
                // because the glyph has no backing field and is recomputed from the bucket on each
                // read.
                if (SetProperty(ref _statusBucket, value))
                    OnPropertyChanged(nameof(StatusGlyph));
            }
        }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        /// <summary>Status glyph sits on the Action column.</summary>
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);

        public string StatusDetail
        {
            get => _statusDetail;
            set => SetProperty(ref _statusDetail, value);
        }

        public ViewportItem(string sheetNumber, string sheetName, ElementId sheetId, string sheetCollection = "")
        {
            // A null folder name is stored as an empty string, so grouping by folder never sees
            // null.
            SheetCollection = sheetCollection ?? string.Empty;
            SheetNumber = sheetNumber;
            SheetName = sheetName;
            SheetId = sheetId;
            // IsSelected is set before HasMatch; with HasMatch still false at that point, the
            // guard stores false either way.
            IsSelected = false;
            HasMatch = false;
        }

        public void UpdateStatus(string bucket, string text, string detail)
        {
            // Each of the three setters raises its own notification; the bucket is written first,
            // so the glyph updates before the text and detail change.
            StatusBucket = bucket;
            StatusText = text;
            StatusDetail = detail;
        }
    }
}

/*
 * Row wrapper around one revision cloud, filled in the constructor with its revision's sequence,
 * number, description and date, the view or sheet it sits on, and its Mark and Comments. Mark and
 * Comments are the editable fields: each keeps an original copy, and its setter raises a modified
 * flag whenever the value differs from that copy. AcceptChanges makes the current values the new
 * originals. The placement text uses "<None>" as a marker that the revision-cloud filter reads to
 * tell sheet clouds from view clouds.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel
{
    public class RevisionCloudExtension : ViewModelBase
    {
        private RevisionCloud _revisionCloud;
        public RevisionCloud RevisionCloud
        {
            get => _revisionCloud;
            set { _revisionCloud = value; OnPropertyChanged(nameof(RevisionCloud)); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        private string _sequence;
        public string Sequence
        {
            get => _sequence;
            set { _sequence = value; OnPropertyChanged(nameof(Sequence)); }
        }

        private string _name;
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        private string _description;
        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); }
        }

        private string _date;
        public string Date
        {
            get => _date;
            set { _date = value; OnPropertyChanged(nameof(Date)); }
        }

        private string _viewName;
        public string ViewName
        {
            get => _viewName;
            set { _viewName = value; OnPropertyChanged(nameof(ViewName)); }
        }

        private string _sheetName;
        public string SheetName
        {
            get => _sheetName;
            set { _sheetName = value; OnPropertyChanged(nameof(SheetName)); }
        }

        private string _mark;
        public string Mark
        {
            get => _mark;
            set 
            { 
                // Only a real change updates state; e.g. original "A" set to "B" flags modified,
                // and setting "A" again clears the flag.
                if (_mark != value)
                {
                    _mark = value; 
                    IsMarkModified = _mark != OriginalMark;
                    OnPropertyChanged(nameof(Mark));
                    OnPropertyChanged(nameof(IsMarkModified));
                }
            }
        }
        public string OriginalMark { get; private set; }
        public bool IsMarkModified { get; private set; }

        private string _comments;
        public string Comments
        {
            get => _comments;
            set 
            { 
                // Same tracking as Mark, against OriginalComments.
                if (_comments != value)
                {
                    _comments = value; 
                    IsCommentsModified = _comments != OriginalComments;
                    OnPropertyChanged(nameof(Comments));
                    OnPropertyChanged(nameof(IsCommentsModified));
                }
            }
        }
        public string OriginalComments { get; private set; }
        public bool IsCommentsModified { get; private set; }

        /// <summary>Takes the current Mark and Comments as the loaded values, once they are in the model.</summary>
        internal void AcceptChanges()
        {
            OriginalMark = _mark;
            OriginalComments = _comments;
            IsMarkModified = false;
            IsCommentsModified = false;
            OnPropertyChanged(nameof(IsMarkModified));
            OnPropertyChanged(nameof(IsCommentsModified));
        }

        public RevisionCloudExtension(RevisionCloud revision, Document doc)
        {
            RevisionCloud = revision;
            IsSelected = false;

            var revisionId = revision.RevisionId;
            // A cloud with no revision leaves Sequence, Name, Description and Date null.
            if (revisionId != ElementId.InvalidElementId)
            {
                var revisionElem = doc.GetElement(revisionId) as Autodesk.Revit.DB.Revision;
                if (revisionElem != null)
                {
                    // SequenceNumber is an integer, stored as text so it can be searched like the
                    // other fields.
                    Sequence = revisionElem.SequenceNumber.ToString();
                    Name = revisionElem.RevisionNumber;
                    Description = revisionElem.Description;
                    Date = revisionElem.RevisionDate;
                }
            }

            var ownerViewId = revision.OwnerViewId;
            if (ownerViewId != ElementId.InvalidElementId)
            {
                // An owner id that is valid but does not resolve to a View leaves both placement
                // fields null, which the filter treats as in a view.
                var ownerView = doc.GetElement(ownerViewId) as View;
                if (ownerView != null)
                {
                    // A cloud drawn directly on a sheet gets "number - name" as SheetName, e.g.
                    // "A101 - Plans", and "<None>" as ViewName.
                    if (ownerView is ViewSheet sheet)
                    {
                        SheetName = $"{sheet.SheetNumber} - {sheet.Name}";
                        ViewName = "<None>";
                    }
                    else
                    {
                        ViewName = ownerView.Name;
                        string sheetParam = ownerView.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER)?.AsString();
                        // For a view, the sheet number comes from the view's sheet-number
                        // parameter; empty or "---" both count as not placed.
                        if (!string.IsNullOrEmpty(sheetParam) && sheetParam != "---")
                            SheetName = sheetParam;
                        else
                            SheetName = "<None>";
                    }
                }
            }
            else
            {
                // A cloud with no owner view counts as neither on a sheet nor in a view, so the
                // show-in toggles never hide it.
                ViewName = "<None>";
                SheetName = "<None>";
            }

            var markParam = revision.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            // Loaded into backing fields, so no modified flag is raised; a missing parameter
            // leaves both current and original null.
            if (markParam != null)
            {
                _mark = markParam.AsString();
                OriginalMark = _mark;
            }

            var commentsParam = revision.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (commentsParam != null)
            {
                _comments = commentsParam.AsString();
                OriginalComments = _comments;
            }
        }
    }
}

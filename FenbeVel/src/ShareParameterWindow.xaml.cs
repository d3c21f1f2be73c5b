/*
 * Holds the code-behind for the shared-parameter window and a row view model for one shared
 * parameter. Each SpBindingRow carries the parameter's identity plus editable scope, group,
 * selection and apply flags. Its Status string is the single source from which StatusText,
 * StatusBucket, StatusGlyph and StatusDetail are derived on each read, so setting Status alone
 * refreshes all four.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Windows;


namespace FenbeVel
{
    public partial class ShareParameterWindow : BaseAQWindow
    {
        public ShareParameterWindow() { InitializeComponent(); }
    }

    public class SpBindingRow : ViewModelBase, IStatusBucket
        {
        public string ParameterName { get; set; }
        public string SpFileGroup { get; set; }
        public Guid Guid { get; set; }
        public string DataType { get; set; }

        // SCOPE
        private bool _isInstance = true;
        public bool IsInstance
        {
            get => _isInstance;
            // Also raises ScopeLabel, because that property is computed from IsInstance and has no
            // setter of its own.
            set { _isInstance = value; OnPropertyChanged(nameof(IsInstance)); OnPropertyChanged(nameof(ScopeLabel)); }
        }
        public string ScopeLabel => IsInstance ? "Instance" : "Type";

        // Group
        private string _groupName = "Data";
        public string GroupName
        {
            get => _groupName;
            set { _groupName = value; OnPropertyChanged(nameof(GroupName)); }
        }

        // Selection property
        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        // CanApply property
        private bool _canApply = true;
        public bool CanApply
        {
            get => _canApply;
            set { _canApply = value; OnPropertyChanged(nameof(CanApply)); }
        }

        // Status with its bucket, glyph and detail.
        private string _status = "Ready to Bind";
        public string Status
        {
            get => _status;
            set
            {
                // Skips notifications when the value is unchanged. Otherwise it also raises the
                // four properties derived from Status.
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusBucket));
                OnPropertyChanged(nameof(StatusGlyph));
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusDetail));
            }
        }

        public string StatusText => Status ?? string.Empty;

        /// <summary>
        /// Only the three known strings map to ready or warning. Any other text, including null,
        /// lands in the error bucket; for example, "Failed" gives Error.
        /// </summary>
        public string StatusBucket => Status switch
        {
            "Ready to Bind" => AQStatusHelper.Ready,
            "Success"       => AQStatusHelper.Ready,
            "Already Bound" => AQStatusHelper.Warning,
            _               => AQStatusHelper.Error,
        };

        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);

        /// <summary>
        /// Known statuses get a sentence naming ParameterName, read at call time. Any other value
        /// shows the raw status text, or an empty string for null.
        /// </summary>
        public string StatusDetail => Status switch
        {
            "Already Bound" => $"'{ParameterName}' is already bound to the project.",
            "Success"       => $"'{ParameterName}' was bound successfully.",
            "Ready to Bind" => $"'{ParameterName}' is ready. Select categories, then apply.",
            _               => Status ?? string.Empty,
        };

        /// <summary>
        /// GroupName comes from savedGroupName rather than from src. Status is set to its own
        /// default, so the setter returns early and raises nothing.
        /// </summary>
        public static SpBindingRow From(SharedParameterItemModel src, string savedGroupName = "Data")
            => new()
            {
                ParameterName = src.ParameterName,
                SpFileGroup = src.SpFileGroup,
                Guid = src.Guid,
                DataType = src.DataType,
                GroupName = savedGroupName,
                IsInstance = src.IsInstance,
                Status = "Ready to Bind",  // Initial status
                CanApply = true,
                IsSelected = true
            };
    }
}

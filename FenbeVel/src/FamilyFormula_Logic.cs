/*
 * Defines the WPF row models for the family-parameter tools. These cover editable rows that wrap a
 * FamilyParameter, rows read from or written to JSON for formula import and shared-parameter
 * lists, group filter toggles, and rows that pair a family parameter with a chosen shared
 * parameter for replacement. Every model derives from ViewModelBase and raises property-change
 * notifications. Read-only derived properties are re-notified from the setters they depend on, so
 * bound columns refresh together. JSON attributes fix the serialized names and leave runtime
 * status fields out. ReplaceFamilyParameterModel compares its parameter's data type with the
 * target's, using spec ids when both are known and display labels otherwise.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;
using System;
using System.Text.Json.Serialization;
using System.Linq;

namespace FenbeVel
{
    /// <summary>
    /// Editable row for one family parameter. The value and formula from construction are kept as
    /// originals, and edits are measured against them.
    /// </summary>
    public class FamilyParameterModel : ViewModelBase
    {
        public FamilyParameter InternalParameter { get; }
        public string OriginalValueString { get; }
        public string OriginalFormula { get; }

        public string Name => InternalParameter.Definition.Name;
        public bool IsReadOnly => InternalParameter.IsReadOnly;
        public ParameterCategory Category { get; }
        public string DataType { get; }

        public string CategoryName => Category switch
        {
            ParameterCategory.System => "📌 System Parameter",
            ParameterCategory.Shared => "🔗 Shared Parameter",
            ParameterCategory.Family => "🏠 Family Parameter",
            _ => "Unknown"
        };

        private string _valueString;
        private string _formula;

        private bool _isSelectedToExport;
        /// <summary>
        /// Uses ordinal string comparison, so changing a null original to an empty string counts as
        /// a modification.
        /// </summary>
        public bool IsModified => _valueString != OriginalValueString || _formula != OriginalFormula;

        public bool IsSelectedToExport
        {
            get => _isSelectedToExport;
            set { if (_isSelectedToExport != value) { _isSelectedToExport = value; OnPropertyChanged(nameof(IsSelectedToExport)); } }
        }

        public FamilyParameterModel(FamilyParameter parameter, string initialValue, string initialFormula)
        {
            InternalParameter = parameter;
            OriginalValueString = initialValue;
            OriginalFormula = initialFormula;
            _valueString = initialValue;
            _formula = initialFormula;

            // Parameters that already carry a formula start selected for export, and all others
            // start unselected.
            _isSelectedToExport = !string.IsNullOrWhiteSpace(initialFormula);

            // Checked in this order, so a shared parameter is always Shared. Only non-shared
            // parameters with a negative id become System.
            if (parameter.IsShared)
                Category = ParameterCategory.Shared;
            else if (parameter.Id.Value < 0)
            {
                // BuiltInParameters always have negative ids; everything else that
                // isn't shared is a family-level (size/constraint) parameter.
                Category = ParameterCategory.System;
            }
            else
            {
                Category = ParameterCategory.Family;
            }

            try
            {
                // The readable label for the parameter's spec is used when available.
                DataType = LabelUtils.GetLabelForSpec(parameter.Definition.GetDataType());
            }
            catch
            {
                // Fallback trims the spec id. For example, "autodesk.spec.meas:xyz-2.0.0" loses
                // the prefix and everything from the first '-', leaving "xyz".
                DataType = parameter.Definition.GetDataType().TypeId.Replace("autodesk.spec.meas:", "").Split('-')[0];
            }
        }

        public string ValueString
        {
            get => _valueString;
            // IsModified is derived from this field, so it is re-notified on every real change.
            set { if (_valueString != value) { _valueString = value; OnPropertyChanged(nameof(ValueString)); OnPropertyChanged(nameof(IsModified)); } }
        }

        public string Formula
        {
            get => _formula;
            set { if (_formula != value) { _formula = value; OnPropertyChanged(nameof(Formula)); OnPropertyChanged(nameof(IsModified)); } }
        }
    }

    /// <summary>
    /// Row read from a formula import file. The JSON keys "Name", "DataType" and "Formula" map onto
    /// these properties, while Status and CanApply live only at runtime. New rows start selected,
    /// "Ready" and applicable.
    /// </summary>
    public class ImportItemModel : ViewModelBase
    {
        private bool _isSelected = true;
        private string _status = "Ready";
        private bool _canApply = true;

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        [JsonPropertyName("Name")]
        public string ParameterName { get => _parameterName; set { _parameterName = value; OnPropertyChanged(nameof(ParameterName)); } }
        private string _parameterName;

        [JsonPropertyName("DataType")]
        public string DataType { get => _dataType; set { _dataType = value; OnPropertyChanged(nameof(DataType)); } }
        private string _dataType;

        [JsonPropertyName("Formula")]
        public string TargetFormula { get => _targetFormula; set { _targetFormula = value; OnPropertyChanged(nameof(TargetFormula)); } }
        private string _targetFormula;

        [JsonIgnore]
        public string Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); } }
        [JsonIgnore]
        public bool CanApply { get => _canApply; set { _canApply = value; OnPropertyChanged(nameof(CanApply)); } }
    }

    /// <summary>
    /// Shared-parameter row that can be loaded from or saved to JSON. Its Status string drives
    /// every status column through a fixed bucket mapping.
    /// </summary>
    public class SharedParameterItemModel : ViewModelBase, IStatusBucket
    {
        private bool _isSelected = true;
        private string _parameterName;
        private Guid _guid;
        private string _dataType;
        private bool _isInstance;
        /// <summary>
        /// Defaults to "Data" when the JSON omits GroupName.
        /// </summary>
        private string _groupName = "Data";
        private string _spFileGroup;
        private string _status = "Ready";
        private bool _canApply = true;

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        [JsonPropertyName("Name")]
        public string ParameterName { get => _parameterName; set { _parameterName = value; OnPropertyChanged(nameof(ParameterName)); } }

        [JsonPropertyName("Guid")]
        public Guid Guid { get => _guid; set { _guid = value; OnPropertyChanged(nameof(Guid)); } }

        [JsonPropertyName("DataType")]
        public string DataType { get => _dataType; set { _dataType = value; OnPropertyChanged(nameof(DataType)); } }

        /// <summary>
        /// Not serialized and raises no notification, so it holds only what code assigns after
        /// loading.
        /// </summary>
        [JsonIgnore]
        public string DataTypeId { get; set; }

        [JsonPropertyName("IsInstance")]
        public bool IsInstance { get => _isInstance; set { _isInstance = value; OnPropertyChanged(nameof(IsInstance)); } }

        [JsonPropertyName("SpFileGroup")]
        public string SpFileGroup { get => _spFileGroup; set { _spFileGroup = value; OnPropertyChanged(nameof(SpFileGroup)); } }

        [JsonPropertyName("GroupName")]
        public string GroupName { get => _groupName; set { _groupName = value; OnPropertyChanged(nameof(GroupName)); } }

        /// <summary>
        /// IsNew and the status columns are derived from Status, so they all notify together.
        /// </summary>
        [JsonIgnore]
        public string Status { get => _status; set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsNew)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(StatusBucket)); OnPropertyChanged(nameof(StatusGlyph)); OnPropertyChanged(nameof(StatusDetail)); } } }
        [JsonIgnore]
        public bool IsNew => _status == "New";
        [JsonIgnore]
        public bool CanApply { get => _canApply; set { _canApply = value; OnPropertyChanged(nameof(CanApply)); } }

        [JsonIgnore]
        public string StatusText => Status ?? string.Empty;

        /// <summary>
        /// Any status not listed falls into the Error bucket, including null.
        /// </summary>
        [JsonIgnore]
        public string StatusBucket => Status switch
        {
            "Ready" => "Ready",
            "Ready to Add" => "Ready",
            "Waiting for SP File matching" => "Ready",
            "Success" => "Ready",
            "New" => "Ready",
            "Already in Family" => "Warning",
            "Already Bound" => "Warning",
            _ => "Error"
        };

        [JsonIgnore]
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);

        [JsonIgnore]
        public string StatusDetail => Status ?? string.Empty;

        /// <summary>
        /// String conversion of a row gives its parameter name, or empty when unset.
        /// </summary>
        public override string ToString() => ParameterName ?? string.Empty;
    }

    /// <summary>
    /// Checkbox row for one shared-parameter file group. Rows start checked.
    /// </summary>
    public class SpGroupFilterModel : ViewModelBase
    {
        private bool _isChecked = true;
        private string _groupName;

        public string GroupName
        {
            get => _groupName;
            set { _groupName = value; OnPropertyChanged(nameof(GroupName)); }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                    // The event fires after PropertyChanged and only on an actual change. Setting
                    // the current value again raises nothing.
                    OnCheckedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler OnCheckedChanged;
    }

    /// <summary>
    /// Row for one loaded-family replacement pairing. Only IsSelected, ValidationStatus and IsValid
    /// raise notifications, so the other properties are not refreshed in bound views after
    /// creation.
    /// </summary>
    public class LoadedReplacementItemModel : ViewModelBase
    {
        public string OriginalParameterName { get; set; }
        public string OriginalDataType { get; set; }

        public string TargetParameterName { get; set; } // Custom requested name
        public string TargetGuid { get; set; }
        public string TargetDataType { get; set; }
        public string TargetDataTypeId { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        private string _validationStatus;
        public string ValidationStatus
        {
            get => _validationStatus;
            set { _validationStatus = value; OnPropertyChanged(nameof(ValidationStatus)); }
        }

        private bool _isValid;
        public bool IsValid
        {
            get => _isValid;
            set { _isValid = value; OnPropertyChanged(nameof(IsValid)); }
        }
    }

    /// <summary>
    /// Row pairing a family parameter with an optional target shared parameter. Assigning a target
    /// is what marks the row as modified, and the data-type match columns are derived from the
    /// pair.
    /// </summary>
    public class ReplaceFamilyParameterModel : ViewModelBase
    {
        public Autodesk.Revit.DB.FamilyParameter InternalParameter { get; }
        public string OriginalValueString { get; }
        public string OriginalFormula { get; }
        public bool OriginalIsSelected { get; }

        public string Name => InternalParameter.Definition.Name;
        public bool IsReadOnly => InternalParameter.IsReadOnly;
        public ParameterCategory Category { get; }

        public string CategoryName => Category switch
        {
            ParameterCategory.System => "📌 System Parameter",
            ParameterCategory.Shared => "🔗 Shared Parameter",
            ParameterCategory.Family => "🏠 Family Parameter",
            _ => "Unknown"
        };

        public string DataType { get; }

        /// <summary>
        /// System (built-in) parameters are not replaceable, and NotReplaceableReason is non-null
        /// only for them.
        /// </summary>
        public bool IsReplaceable => Category != ParameterCategory.System;

        public string NotReplaceableReason
        {
            get
            {
                if (IsReplaceable) return null;
                return "Revit không cho thay tham số built-in (System Parameter).";
            }
        }

        // Spec ID (e.g. autodesk.spec.measurable:auto-altitude) of the family parameter,
        // resolved once from the original FamilyParameter at construction time.
        // Compared against TargetSharedParameter.DataTypeId to detect incompatible data types.
        public string DataTypeId { get; }

        private SharedParameterItemModel _targetSharedParameter;
        public SharedParameterItemModel TargetSharedParameter
        {
            get => _targetSharedParameter;
            set
            {
                // Compared by reference, so assigning another instance with identical values still
                // counts as a change and refreshes every derived column.
                if (!ReferenceEquals(_targetSharedParameter, value))
                {
                    _targetSharedParameter = value;
                    OnPropertyChanged(nameof(TargetSharedParameter));
                    OnPropertyChanged(nameof(TargetSharedParameterName));
                    OnPropertyChanged(nameof(IsModified));
                    OnPropertyChanged(nameof(DataTypeMatchStatus));
                    OnPropertyChanged(nameof(IsDataTypeMatched));
                    OnPropertyChanged(nameof(DataTypeMatchDetail));
                }
            }
        }

        /// <summary>
        /// Tri-state result: null with no target, a label comparison when either spec id is empty,
        /// and otherwise a comparison of spec ids with their version suffix removed.
        /// </summary>
        public bool? IsDataTypeMatched
        {
            get
            {
                if (TargetSharedParameter == null) return null;
                if (string.IsNullOrEmpty(DataTypeId) || string.IsNullOrEmpty(TargetSharedParameter.DataTypeId))
                    return DataType == TargetSharedParameter.DataType;
                // Compare spec ids without their trailing "-version" suffix.
                return AQSharedParameterUtils.SpecIdWithoutVersion(DataTypeId)
                    == AQSharedParameterUtils.SpecIdWithoutVersion(TargetSharedParameter.DataTypeId);
            }
        }

        public string DataTypeMatchStatus
        {
            get
            {
                // An empty string means no target, so the match column stays blank rather than
                // showing a mismatch.
                if (IsDataTypeMatched == null) return string.Empty;
                return IsDataTypeMatched.Value ? "✅ Match" : "❌ Mismatch";
            }
        }

        // Full spec IDs surfaced in the tooltip so users can distinguish real
        // incompatibilities from display-name collisions (e.g. "Length" vs "Length").
        public string DataTypeMatchDetail
        {
            get
            {
                if (TargetSharedParameter == null) return null;
                return $"Family : {DataType}  [{(string.IsNullOrEmpty(DataTypeId) ? "(khong co ma)" : DataTypeId)}]\n" +
                       $"Target : {TargetSharedParameter.DataType}  [{(string.IsNullOrEmpty(TargetSharedParameter.DataTypeId) ? "(khong co ma)" : TargetSharedParameter.DataTypeId)}]";
            }
        }

        public string TargetSharedParameterName
        {
            // Shows an empty string when no target is set.
            get => _targetSharedParameter?.ParameterName ?? "";
            set
            {
                // Typed text is resolved to a row through the resolver. Blank or unknown text
                // keeps the current target, but the notification still fires so the bound text
                // shows the current target's name again.
                if (!string.IsNullOrWhiteSpace(value) && _resolver != null)
                {
                    var found = _resolver(value);
                    if (found != null) TargetSharedParameter = found;
                }
                OnPropertyChanged(nameof(TargetSharedParameterName));
            }
        }

        private readonly Func<string, SharedParameterItemModel> _resolver;

        /// <summary>
        /// Depends only on whether a target is set. Edits to ValueString or Formula raise its
        /// notification without changing its value.
        /// </summary>
        public bool IsModified => _targetSharedParameter != null;

        private string _valueString;
        private string _formula;

        private bool _isSelectedToExport;
        public bool IsSelectedToExport
        {
            get => _isSelectedToExport;
            set { if (_isSelectedToExport != value) { _isSelectedToExport = value; OnPropertyChanged(nameof(IsSelectedToExport)); } }
        }

        /// <summary>
        /// The resolver is optional, and without one a target can be set only through
        /// TargetSharedParameter, not by typing a name.
        /// </summary>
        public ReplaceFamilyParameterModel(Autodesk.Revit.DB.FamilyParameter parameter, string initialValue, string initialFormula, bool isSelectedByDefault, Func<string, SharedParameterItemModel> resolver = null)
        {
            _resolver = resolver;
            InternalParameter = parameter;
            OriginalValueString = initialValue;
            OriginalFormula = initialFormula;
            OriginalIsSelected = isSelectedByDefault;
            
            _valueString = initialValue;
            _formula = initialFormula;
            _isSelectedToExport = isSelectedByDefault;

            try
            {
                DataType = LabelUtils.GetLabelForSpec(parameter.Definition.GetDataType());
            }
            catch
            {
                // Same trimming fallback as FamilyParameterModel when no label is available for
                // the spec.
                DataType = parameter.Definition.GetDataType().TypeId.Replace("autodesk.spec.meas:", "").Split('-')[0];
            }

            // Resolve the family parameter's current spec ID once.
            DataTypeId = parameter.Definition.GetDataType()?.TypeId ?? string.Empty;

            // Same category order as FamilyParameterModel: shared first, then a negative id marks
            // System.
            if (parameter.IsShared)
                Category = ParameterCategory.Shared;
            else if (parameter.Id.Value < 0)
                Category = ParameterCategory.System; // BuiltInParameter có ID âm
            else
                Category = ParameterCategory.Family;
        }

        public string ValueString
        {
            get => _valueString;
            set { if (_valueString != value) { _valueString = value; OnPropertyChanged(nameof(ValueString)); OnPropertyChanged(nameof(IsModified)); } }
        }

        /// <summary>
        /// Goes through the property setters, so each restored field raises its notification.
        /// Clearing the target also resets IsModified and the match columns.
        /// </summary>
        public void Revert()
        {
            ValueString = OriginalValueString;
            Formula = OriginalFormula;
            TargetSharedParameter = null;
            IsSelectedToExport = OriginalIsSelected;
        }

        public string Formula
        {
            get => _formula;
            set { if (_formula != value) { _formula = value; OnPropertyChanged(nameof(Formula)); OnPropertyChanged(nameof(IsModified)); } }
        }
    }
}

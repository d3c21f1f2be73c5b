/*
 * Bindable grid row for one parameter: name, GUID, data type, group, raw source parts, selection
 * and apply flags. Status drives the derived flags and the grid's bucket, glyph and detail text.
 * Its setter raises notifications for every one of them so the row refreshes together.
 * FromParameter builds a fresh row that starts unselected, applicable and Unique.
 */
using System;
using System.Text.Json.Serialization;
using FenbeVel.WPF;
using static FenbeVel.AQStatusHelper;

namespace FenbeVel
{
    public sealed class SPCopyFileRow : ViewModelBase, IStatusBucket
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        private string _parameterName;
        public string ParameterName
        {
            get => _parameterName;
            set
            {
                if (_parameterName != value)
                {
                    _parameterName = value;
                    OnPropertyChanged(nameof(ParameterName));
                }
            }
        }
        private Guid _guid;
        public Guid Guid
        {
            get => _guid;
            set
            {
                if (_guid != value)
                {
                    _guid = value;
                    OnPropertyChanged(nameof(Guid));
                }
            }
        }

        private string _dataType;
        public string DataType
        {
            get => _dataType;
            set
            {
                if (_dataType != value)
                {
                    _dataType = value;
                    OnPropertyChanged(nameof(DataType));
                }
            }
        }

        private string _spFileGroup;
        public string SpFileGroup
        {
            get => _spFileGroup;
            set
            {
                if (_spFileGroup != value)
                {
                    _spFileGroup = value;
                    OnPropertyChanged(nameof(SpFileGroup));
                }
            }
        }

        private string _status = "Unique";
        /// <summary>
        /// Status is excluded from JSON, so a deserialized row starts from the field default
        /// Unique.
        /// </summary>
        [JsonIgnore]
        public string Status
        {
            get => _status;
            set
            {
                // The early return avoids a burst of eight notifications when the status is
                // unchanged.
                if (_status == value)
                    return;

                _status = value;

                OnPropertyChanged(nameof(Status));

                // Update derived properties
                OnPropertyChanged(nameof(IsNew));
                OnPropertyChanged(nameof(IsDelete));
                OnPropertyChanged(nameof(CanEditDefinition));
                OnPropertyChanged(nameof(StatusText));

                // Keeps grid colors refreshed
                OnPropertyChanged(nameof(StatusBucket));
                OnPropertyChanged(nameof(StatusGlyph));
                OnPropertyChanged(nameof(StatusDetail));
            }
        }

        private bool _canApply = true;

        /// <summary>
        /// CanApply is also excluded from JSON and defaults to true.
        /// </summary>
        [JsonIgnore]
        public bool CanApply
        {
            get => _canApply;
            set
            {
                if (_canApply != value)
                {
                    _canApply = value;
                    OnPropertyChanged(nameof(CanApply));
                }
            }
        }


        public bool IsNew => Status == "New";

        public bool IsDelete => Status == "Delete";

        /// <summary>
        /// Definition fields are editable only for rows being added, that is New or Copied Pending.
        /// </summary>
        public bool CanEditDefinition => Status == "New" || Status == "Copied Pending";

        public string[] RawParts { get; set; }
        public string StatusText => Status ?? string.Empty;
        /// <summary>
        /// Maps each known status to a bucket used for grid coloring. For example, Same GUID gives
        /// Warning and Invalid gives Error. Any other value, including null, falls back to Ready.
        /// </summary>
        public string StatusBucket => Status switch
        {
            "Unique" => "Ready",
            "New" => "Ready",
            "Copied Pending" => "Ready",
            "Same Name" => "Warning",
            "Same GUID" => "Warning",
            "Same Name + GUID" => "Warning",
            "Delete" => "Error",
            "Invalid" => "Error",
            _ => "Ready"
        };
        /// <summary>
        /// The glyph depends only on the bucket, so statuses in the same bucket share a glyph.
        /// </summary>
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);
        public string StatusDetail => Status ?? string.Empty;
        /// <summary>
        /// RawParts receives the parameter's Parts array by reference, not a copy. Setting Status
        /// to Unique matches the field default and raises no notification.
        /// </summary>
        public static SPCopyFileRow FromParameter(SPCopyFileParameter parameter)
        {
            return new SPCopyFileRow
            {
                ParameterName = parameter.Name,
                Guid = parameter.Guid,
                DataType = parameter.DataType,
                SpFileGroup = parameter.GroupName,
                RawParts = parameter.Parts,
                IsSelected = false,
                CanApply = true,

                Status = "Unique"
            };
        }

    }
}

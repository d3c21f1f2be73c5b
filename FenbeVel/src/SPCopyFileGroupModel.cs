/*
 * Bindable state for one group in a copy-file list: checked flag, delete mark and status text.
 * Each setter raises a notification only when the value actually changes. IsChecked also fires
 * OnCheckedChanged so owners can react to toggles.
 */
using System;
using FenbeVel.WPF;

namespace FenbeVel
{
    public sealed class SPCopyFileGroupModel : ViewModelBase
    {
        /// <summary>
        /// Groups start checked and with status Active.
        /// </summary>
        private bool _isChecked = true;
        private bool _isSelectedForDelete;
        private string _status = "Active";

        public event EventHandler OnCheckedChanged;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
                // The event fires after the property notification and only on a real change, so
                // setting the same value again raises nothing.
                OnCheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsSelectedForDelete
        {
            get => _isSelectedForDelete;
            set
            {
                if (_isSelectedForDelete != value)
                {
                    _isSelectedForDelete = value;
                    OnPropertyChanged(nameof(IsSelectedForDelete));
                }
            }
        }

        public string Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        public string GroupName { get; set; }
        public int ParameterCount { get; set; }
        /// <summary>
        /// IsNew and IsDelete are computed from Status on each read; an unrecognized status makes
        /// both false.
        /// </summary>
        public bool IsNew => Status == "New";
        public bool IsDelete => Status == "Delete";
    }
}

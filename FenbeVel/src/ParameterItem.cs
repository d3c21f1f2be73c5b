/*
 * Editable row for one named parameter value that tracks whether the current Value differs from
 * the value it was loaded with. Edits go through the Value setter, which recomputes IsModified,
 * while ResetValue replaces the baseline and clears the flag.
 */
using System.Collections.Generic;
using FenbeVel.WPF;

namespace FenbeVel
{
    public class ParameterItem : ViewModelBase
    {
        private string _name;
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        private string _value;
        public string Value
        {
            get => _value;
            set 
            { 
                // This is ordinal string equality: loaded "10" and typed "12" marks the row
                // modified, and typing "10" again clears the flag.
                if (_value != value)
                {
                    _value = value; 
                    IsModified = _value != OriginalValue;
                    OnPropertyChanged(nameof(Value));
                    OnPropertyChanged(nameof(IsModified));
                }
            }
        }

        public string OriginalValue { get; private set; }
        public bool IsModified { get; private set; }

        public ParameterItem(string name, string value, bool isReadOnly = true)
        {
            Name = name;
            // Written to the field, so construction raises no Value or IsModified notifications.
            _value = value;
            OriginalValue = value;
            IsModified = false;
            IsReadOnly = isReadOnly;
        }

        /// <summary>
        /// Makes value both the current and the original value and notifies bindings of Value and
        /// IsModified; OriginalValue itself raises no notification.
        /// </summary>
        public void ResetValue(string value, bool isReadOnly)
        {
            _value = value;
            OriginalValue = value;
            IsModified = false;
            IsReadOnly = isReadOnly;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(IsModified));
        }

        private bool _isReadOnly;
        public bool IsReadOnly 
        { 
            get => _isReadOnly; 
            set { _isReadOnly = value; OnPropertyChanged(nameof(IsReadOnly)); }
        }

        public bool IsTypeParameter { get; set; }
        public bool IsInstanceParameter => !IsTypeParameter;

        private List<string> _comboItems;
        public List<string> ComboItems 
        { 
            get => _comboItems; 
            set { _comboItems = value; OnPropertyChanged(nameof(ComboItems)); }
        }
        public List<MaterialCodeItem> CodeOptions { get; set; }
        public bool IsNameToken { get; set; }
    }
}

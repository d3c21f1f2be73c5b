/*
 * Holds the data for recoloring materials: a settings object with a default RGB of 210, 110, 80
 * and flags for surfaces and disciplines, checkable category items, and selectable material rows.
 * Category items and rows implement INotifyPropertyChanged, so listeners hear of changes to their
 * check state, selection and current RGB text. A category item also calls an optional callback
 * after each real change to its check state.
 */
using Autodesk.Revit.DB;
using System;
using System.ComponentModel;

namespace FenbeVel
{
    public sealed class RGBMaterialSettings
    {
        public RGBMaterialSettings()
        {
            // Starts with an empty list so callers can add names without a null check.
            CheckedCategoryNames = new System.Collections.Generic.List<string>();
        }

        public byte R { get; set; } = 210;
        public byte G { get; set; } = 110;
        public byte B { get; set; } = 80;
        public bool ApplyToShading { get; set; } = true;
        public bool ShowArchitecture { get; set; } = true;
        public bool ShowStructure { get; set; }
        public bool ShowMEPG { get; set; }
        public bool SelectAllCategories { get; set; } = true;
        public System.Collections.Generic.List<string> CheckedCategoryNames { get; set; }
        public bool ApplyToSurfacePattern { get; set; }
        public bool ApplyToSurfaceForeground { get; set; }
        public bool ApplyToSurfaceBackground { get; set; }
        public RGBMaterialUniqueColorMode UniqueColorMode { get; set; }
    }

    public sealed class RGBMaterialCategoryItem : INotifyPropertyChanged
    {
        public RGBMaterialCategoryItem()
        {
        }

        /// <summary>
        /// New category items start checked.
        /// </summary>
        bool _isChecked = true;

        public ElementId Id { get; set; }
        public string Name { get; set; }
        public DisciplineType Discipline { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // The early return stops both the notification and OnCheckedChanged from firing
                // when the value is unchanged, such as setting true on an item that is already
                // checked.
                if (_isChecked == value)
                    return;

                _isChecked = value;
                // The property notification goes out before the callback runs; the callback takes
                // no arguments, so it must read any state it needs itself.
                OnPropertyChanged("IsChecked");
                OnCheckedChanged?.Invoke();
            }
        }

        public Action OnCheckedChanged { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public sealed class RGBMaterialRow : INotifyPropertyChanged
    {
        private string _currentRgb;

        public RGBMaterialRow()
        {
        }

        public ElementId MaterialId { get; set; }

        public string MaterialIdValue
        {
            // A null MaterialId gives an empty string instead of throwing; otherwise the id's
            // Value is returned as text, so 12345 gives "12345". Changing MaterialId raises no
            // notification for this property.
            get { return MaterialId?.Value.ToString() ?? string.Empty; }
        }

        public string Name { get; set; }
        public string CategoryNames { get; set; }
        public int ElementCount { get; set; }

        public string CurrentRgb
        {
            get { return _currentRgb; }
            set
            {
                if (_currentRgb == value)
                    return;

                _currentRgb = value;
                OnPropertyChanged("CurrentRgb");
            }
        }

        /// <summary>
        /// Rows start selected.
        /// </summary>
        private bool _isSelected = true;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

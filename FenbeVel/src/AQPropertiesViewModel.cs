/*
 * Bindable model of one compound layer row that tracks original against edited thickness, material
 * and mark, and derives IsModified from their differences. AQMaterialItem is the id and name pair
 * used as material choices. The Original* setters seed both the original and the edited field
 * without raising the edited properties, so they belong in the initializer. ResetFrom copies a
 * fresh item into this same instance and raises the change events.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FenbeVel
{
    public class WallLayerItem : INotifyPropertyChanged
    {
        public string Section { get; set; }
        public string Function { get; set; }
        public string ParameterName { get; set; }
        public bool IsTypeParameter { get; set; }
        public bool IsCoreLayer { get; set; }
        public List<MaterialCodeItem> MarkOptions { get; set; }
        private double _thickness;
        public double Thickness
        {
            get => _thickness;
            set
            {
                // Only a real change raises events, and IsModified is raised together with it.
                if (_thickness != value)
                {
                    _thickness = value;
                    OnPropertyChanged("Thickness");
                    OnPropertyChanged("ThicknessDisplay");
                    OnPropertyChanged("IsModified");
                }
            }
        }

        private double _originalThickness;
        public double OriginalThickness
        {
            get => _originalThickness;
            set
            {
                _originalThickness = value;
                // Seeds the edited value without raising events, so the row starts unmodified.
                _thickness = value;
            }
        }

        /// <summary>
        /// A thickness of 200 shows as "200mm", but only on rows without a ParameterName; other
        /// rows show "".
        /// </summary>
        public string ThicknessDisplay => ParameterName == null ? $"{Thickness}mm" : "";
        public ElementId MaterialId { get; set; }

        private ElementId _selectedMaterialId;
        public ElementId SelectedMaterialId
        {
            get => _selectedMaterialId;
            set
            {
                if (_selectedMaterialId != value)
                {
                    _selectedMaterialId = value;
                    OnPropertyChanged("SelectedMaterialId");
                    OnPropertyChanged("IsModified");

                    // The name follows the pick only when the shared list contains that id;
                    // otherwise the old name stays.
                    if (value != null && AppAvailableMaterials != null)
                    {
                        var matItem = AppAvailableMaterials.FirstOrDefault(m => m.Id == value);
                        if (matItem != null) MaterialName = matItem.Name;
                    }
                }
            }
        }

        private ElementId _originalMaterialId;
        public ElementId OriginalMaterialId
        {
            get => _originalMaterialId;
            set
            {
                _originalMaterialId = value;
                _selectedMaterialId = value;
            }
        }

        private string _materialName;
        public string MaterialName { get => _materialName; set { _materialName = value; OnPropertyChanged("MaterialName"); } }

        /// <summary>
        /// One list shared by all layer items; the model replaces it on each Show.
        /// </summary>
        public static List<AQMaterialItem> AppAvailableMaterials { get; set; }

        // --- Logic So sánh Mã an toàn ---
        private string _mark;
        public string Mark
        {
            get => _mark;
            set
            {
                if (_mark != value)
                {
                    _mark = value;
                    OnPropertyChanged("Mark");
                    OnPropertyChanged("IsModified");
                    OnPropertyChanged("IsMarkRecognized");
                }
            }
        }
        public bool IsMarkRecognized => AQNamingCodes.IsMarkRecognized(_mark);

        private string _originalMark;
        public string OriginalMark
        {
            get => _originalMark;
            set
            {
                _originalMark = value;
                _mark = value; // 👈 Lót sẵn giá trị
                OnPropertyChanged("Mark"); // 👈 Gửi tín hiệu cho TextBox vẽ lại
                OnPropertyChanged("IsModified");
                OnPropertyChanged("IsMarkRecognized");
            }
        }

        // --- Logic Kích hoạt nút Lưu ---
        public bool IsModified =>
            _mark != _originalMark ||
            _selectedMaterialId != _originalMaterialId ||
            System.Math.Abs(_thickness - _originalThickness) > 0.001;

        // 👇 Đồng bộ fields giống property trước refresh — KHÔNG tạo object mới để binding vẫn trỏ đúng
        public void ResetFrom(WallLayerItem fresh)
        {
            MaterialId = fresh.MaterialId;
            // Fields are copied directly, bypassing the setters' equality checks, and the events
            // are raised explicitly afterwards.
            _originalThickness = fresh._originalThickness; _thickness = fresh._thickness;
            OnPropertyChanged("Thickness"); OnPropertyChanged("ThicknessDisplay");
            _originalMaterialId = fresh._originalMaterialId; _selectedMaterialId = fresh._selectedMaterialId;
            OnPropertyChanged("SelectedMaterialId");
            MaterialName = fresh.MaterialName;
            _originalMark = fresh._originalMark; _mark = fresh._mark;
            OnPropertyChanged("Mark"); OnPropertyChanged("IsMarkRecognized"); OnPropertyChanged("IsModified");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class AQMaterialItem
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
    }
}

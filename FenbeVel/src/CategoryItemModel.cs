/*
 * Represents one selectable category row, pairing a display name with a Revit built-in category.
 * Setting IsSelected raises a change notice every time, even when the value is the same.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;
using FenbeVel.Lib;
namespace FenbeVel
{
    #region Models

   
    public class CategoryItemModel : ViewModelBase
    {
        private bool _isSelected;
        public string Name { get; set; }
        public BuiltInCategory Bic { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
    }

    #endregion
}

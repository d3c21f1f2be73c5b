/*
 * Wraps a Revit parameter filter element for list binding, caching its name and a selection flag
 * that notifies the UI when set.
 */
using Autodesk.Revit.DB;
using System.Runtime.CompilerServices;
using FenbeVel.WPF;

namespace FenbeVel
{
    public class ParaFilterElementExtension : ViewModelBase
    {
        public ParameterFilterElement ParaFiltersElement { get; set; }
        public string NameFilter { get; set; }

        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // The setter raises a change notification even when the value is unchanged.
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string SheetRef;
        public ParaFilterElementExtension(ParameterFilterElement v)
        {
            ParaFiltersElement = v;
            NameFilter = v.Name;
            // Writes the backing field directly, so construction raises no notification.
            isSelected = false;
        }
    }
}

/*
 * Selectable row wrapper for an element type, with names and Type Mark copied once at
 * construction; only IsSelected notifies bindings.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel
{
    public class TypeExtension : ViewModelBase
    {
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public ElementType ElementType { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string TypeMark { get; set; }
        public string CategoryName { get; set; }

        public TypeExtension(ElementType type)
        {
            ElementType = type;
            FamilyName = type.FamilyName;
            TypeName = type.Name;
            // Type Mark falls back to empty when the parameter is missing or null.
            TypeMark = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? string.Empty;
            CategoryName = type.Category?.Name ?? "N/A";
            isSelected = false;
        }

        /// <summary>
        /// Recomputed on each read from the copied fields, e.g. "Doors: Single-Flush - 0915 x
        /// 2134".
        /// </summary>
        public string DisplayName => $"{CategoryName}: {FamilyName} - {TypeName}";
    }
}

using FenbeVel.WPF;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    /// <summary>
    /// Một dòng level trong danh sách chọn.
    /// </summary>
    public class AutoStructureLevelRow : ViewModelBase
    {
        public long IdValue { get; set; }
        public string Name { get; set; }
        public string ElevationText { get; set; }

        /// <summary>
        /// Rows start checked, so every level is selected until the user clears it.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked
        {
            get { return _isChecked; }
            set { SetProperty(ref _isChecked, value); }
        }
    }

    /// <summary>
    /// Một mục loại cấu kiện trong combobox.
    /// </summary>
    public class AutoStructureTypeItem
    {
        public long IdValue { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// ToString returns Display so the combobox shows the name without a DisplayMemberPath.
        /// </summary>
        public override string ToString() => Display;
    }
}

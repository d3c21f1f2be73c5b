using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>
    /// Bindable naming rule for one category; changing the category also raises CodeOptions so a
    /// bound list reloads the code choices for the new category.
    /// </summary>
    public class RuleSetting : System.ComponentModel.INotifyPropertyChanged
    {
        private string _categoryName;
        public string CategoryName
        {
            get => _categoryName;
            set
            {
                _categoryName = value;
                OnPropertyChanged("CategoryName");
                // 👇 Mỗi khi đổi Loại cấu kiện -> Bắn tín hiệu kêu UI tải lại danh sách Mã
                OnPropertyChanged("CodeOptions");
            }
        }

        // 👇 Trả về danh sách Mã tương ứng với Loại đang chọn
        public List<MaterialCodeItem> CodeOptions => AQNamingCodes.GetSubtypes(CategoryName);

        /// <summary>
        /// New rules start in auto mode; the serializable RuleSettingData uses the same default so
        /// a missing value reads back as true.
        /// </summary>
        private bool _autoMode = true;
        public bool AutoMode { get => _autoMode; set { _autoMode = value; OnPropertyChanged("AutoMode"); } }

        private string _originator = "XYZ";
        public string Originator { get => _originator; set { _originator = value; OnPropertyChanged("Originator"); } }

        private string _categoryCode = "";
        public string CategoryCode { get => _categoryCode; set { _categoryCode = value; OnPropertyChanged("CategoryCode"); } }

        private string _tokens = "";
        public string Tokens { get => _tokens; set { _tokens = value; OnPropertyChanged("Tokens"); } }

        private string _separator = "-";
        public string Separator { get => _separator; set { _separator = value; OnPropertyChanged("Separator"); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Plain data form of a rule for saving settings; it carries Prefix and SuffixParameters, which
    /// the bindable RuleSetting does not.
    /// </summary>
    public class RuleSettingData
    {
        public bool AutoMode { get; set; } = true;

        public string CategoryName { get; set; }
        public string Originator { get; set; }
        public string CategoryCode { get; set; }
        public string Tokens { get; set; }
        public string Separator { get; set; }
        public string Prefix { get; set; }
        public string SuffixParameters { get; set; }
    }

    /// <summary>
    /// Rules defaults to an empty list so a fresh settings object can be enumerated without a null
    /// check.
    /// </summary>
    public class AQPropertiesSettings
    {
        public List<RuleSettingData> Rules { get; set; } = new List<RuleSettingData>();
    }
}

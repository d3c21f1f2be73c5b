using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel
{
    /// <summary>Một mã vật liệu với mô tả tiếng Việt và tiếng Anh.</summary>
    public class MaterialCodeItem
    {
        public string Code { get; set; }
        public string DescriptionVn { get; set; }
        public string DescriptionEn { get; set; }

        /// <summary>VN / EN, hoặc chỉ phần mô tả có giá trị.</summary>
        public string Description =>
            !string.IsNullOrWhiteSpace(DescriptionEn)
                ? (!string.IsNullOrWhiteSpace(DescriptionVn) ? $"{DescriptionVn} / {DescriptionEn}" : DescriptionEn)
                : DescriptionVn ?? "";

        public MaterialCodeItem() { }

        /// <summary>
        /// English is optional, so an item may carry only a Vietnamese description.
        /// </summary>
        public MaterialCodeItem(string code, string vn, string en = null)
        {
            Code = code;
            DescriptionVn = vn;
            DescriptionEn = en;
        }
    }
}

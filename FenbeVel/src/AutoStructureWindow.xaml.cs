using FenbeVel.WPF;
using Autodesk.Revit.UI;
using System.Windows;

namespace FenbeVel
{
    /// <summary>
    /// Cửa sổ tạo cấu kiện tự động
    /// </summary>
    public partial class AutoStructureWindow : BaseAQWindow
    {
        /// <summary>
        /// Constructor cửa sổ tạo cấu kiện tự động
        /// </summary>
        public AutoStructureWindow()
        {
            // Only loads the XAML; the view model is attached by the command after construction.
            InitializeComponent();
        }
    }
}

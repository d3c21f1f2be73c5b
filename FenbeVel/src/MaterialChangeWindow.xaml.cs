using System.Windows;
using FenbeVel.WPF; // Import namespace chứa BaseAQWindow

namespace FenbeVel
{
    public partial class MaterialChangeWindow : BaseAQWindow   // ← Kế thừa BaseAQWindow
    {
        /// <summary>
        /// Builds the XAML-defined content; the view model comes from whoever creates the window.
        /// </summary>
        public MaterialChangeWindow()
        {
            InitializeComponent();
        }
    }
}

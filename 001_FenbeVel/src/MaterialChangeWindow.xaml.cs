using System.Windows;
using FenbeVel.WPF; // Import namespace chứa BaseAQWindow

namespace FenbeVel
{
    public partial class MaterialChangeWindow : BaseAQWindow   // ← Kế thừa BaseAQWindow
    {
        /// <summary>
        /// The window has no markup content of its own, so whatever it shows comes from
        /// BaseAQWindow.
        /// </summary>
        public MaterialChangeWindow()
        {
            InitializeComponent();
        }
    }
}

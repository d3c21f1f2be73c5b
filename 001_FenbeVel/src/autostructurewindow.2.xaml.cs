using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    public partial class AutoStructureWindow : BaseAQWindow
    {
        /// <summary>
        /// Code-behind only loads the XAML; the view model is assigned by whoever creates the
        /// window.
        /// </summary>
        public AutoStructureWindow()
        {
            InitializeComponent();
        }
    }
}

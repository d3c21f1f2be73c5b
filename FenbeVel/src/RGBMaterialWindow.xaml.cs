/*
 * Code-behind for the RGB material window, which only loads its XAML markup.
 */
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class RGBMaterialWindow : BaseAQWindow
    {
        public RGBMaterialWindow()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the beam elevation window; it only loads its XAML.
 */
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class BeamElevationWindow : BaseAQWindow
    {
        public BeamElevationWindow()
        {
            InitializeComponent();
        }
    }
}

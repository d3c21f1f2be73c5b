/*
 * Code-behind for the Wall Profile Cut window; it only loads its XAML.
 */
using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class WallProfileCutWindow : BaseAQWindow
    {
        public WallProfileCutWindow()
        {
            InitializeComponent();
        }
    }
}

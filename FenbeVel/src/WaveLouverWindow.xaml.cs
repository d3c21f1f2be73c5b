/*
 * Code-behind for the wave louver window, which only loads its XAML.
 */
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    public partial class WaveLouverWindow : BaseAQWindow
    {
        public WaveLouverWindow()
        {
            InitializeComponent();
        }
    }
}

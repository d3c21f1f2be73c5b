/*
 * Window code-behind that only loads its XAML markup on construction.
 */
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    public partial class EarthKmzWindow : BaseAQWindow
    {
        public EarthKmzWindow()
        {
            InitializeComponent();
        }
    }
}

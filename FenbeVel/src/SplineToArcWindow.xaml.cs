/*
 * XAML-backed window for spline conversion; the constructor loads the markup and Close_Click
 * closes it.
 */
using System.Windows;
using FenbeVel.WPF;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    public partial class SplineToArcWindow : BaseAQWindow
    {
        public SplineToArcWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}

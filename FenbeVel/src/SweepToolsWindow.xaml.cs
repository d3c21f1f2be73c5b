/*
 * Code-behind for the sweep tools window; it only loads its XAML.
 */
using Autodesk.Revit.UI;
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    public partial class SweepToolsWindow : BaseAQWindow
    {
        public SweepToolsWindow()
        {
            InitializeComponent();
        }
    }
}

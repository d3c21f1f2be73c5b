/*
 * Code-behind for the grid-dimension window that binds the supplied view model as DataContext and
 * names its own settings key.
 */
using FenbeVel.WPF;
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel
{
    public partial class DimensionGridWindow : BaseAQWindow
    {
        protected override string SettingsKey => "DimensionGridWindow";

        private DCQConstraint dcqConstraint = new DCQConstraint();
        public DimensionGridWindow(DimensionGridModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Any exception while reading the icon is ignored, leaving the default icon.
            try { Icon = dcqConstraint.IconWindow; } catch { }
        }
    }
}

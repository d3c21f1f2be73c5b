/*
 * Window that binds its XAML content to the given PureViewModel through DataContext.
 */
using System.Windows;

namespace FenbeVel
{
    public partial class PureViewWindow : FenbeVel.WPF.BaseAQWindow
    {
        public PureViewWindow(PureViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}

/*
 * Code-behind for the copy-filter window: it binds the given view model and passes the Apply
 * button to its Apply method.
 */
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel;

public partial class CopyViewFilterWindow : BaseAQWindow
{
    public CopyViewFilterWindow(CopyViewFilterModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is CopyViewFilterModel vm)
        {
            vm.Apply();
        }
    }
}

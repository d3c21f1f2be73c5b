/*
 * Code-behind for the KeepLevel window: loads its XAML and closes on Cancel.
 */
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel;

public partial class KeepLevelWindow : BaseAQWindow
{
    public KeepLevelWindow()
    {
        InitializeComponent();
    }
        private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/*
 * Code-behind for a window whose only own handler closes it.
 */
using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel;

public partial class LegendSyncWindow : BaseAQWindow
{
    public LegendSyncWindow() => InitializeComponent();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

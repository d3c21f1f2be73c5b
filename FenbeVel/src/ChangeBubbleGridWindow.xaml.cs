/*
 * Loads the window's XAML layout and closes the window from its Close button handler.
 */
using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel;

public partial class ChangeBubbleGridWindow : BaseAQWindow
{
    public ChangeBubbleGridWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Code-behind for a window that loads its XAML and closes itself from a close-button click
 * handler.
 */
using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class GuideIdManagerWindow : BaseAQWindow
    {
        public GuideIdManagerWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}

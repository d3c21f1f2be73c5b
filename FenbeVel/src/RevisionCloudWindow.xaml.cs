/*
 * Code-behind for the revision-cloud window; the close button and the Escape key both close it.
 */
using System.Windows;
using System.Windows.Input;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class RevisionCloudWindow : BaseAQWindow
    {
        public RevisionCloudWindow()
        {
            InitializeComponent();
        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // e.Handled stays unset, so other handlers still see the key.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}

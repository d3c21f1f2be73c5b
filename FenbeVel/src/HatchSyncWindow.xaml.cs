using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Hatch Sync window: five tabs over HatchSyncViewModel, which the command sets as DataContext.
    /// </summary>
    public partial class HatchSyncWindow : BaseAQWindow
    {
        public HatchSyncWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}

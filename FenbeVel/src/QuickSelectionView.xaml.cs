/*
 * Code-behind for the Quick Selection pane. It only loads its XAML.
 */
namespace FenbeVel
{
    public partial class QuickSelectionView : System.Windows.Controls.UserControl
    {
        public QuickSelectionView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace FenbeVel
{
    /// <summary>The shared parameter file part of the windows built on SpFileBrowserBase.</summary>
    public partial class SpFileBrowserPanel : UserControl
    {
        public SpFileBrowserPanel()
        {
            InitializeComponent();
        }
    }
}

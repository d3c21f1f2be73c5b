using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class WallToolsVerticalWindow : BaseAQWindow
    {
        /// <summary>The DataContext is set by the command that opens the window.</summary>
        public WallToolsVerticalWindow()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for a window built on BaseAQWindow; its constructor only loads the XAML.
 */
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class SiteMapWindow : BaseAQWindow
    {
        public SiteMapWindow()
        {
            InitializeComponent();
        }
    }
}

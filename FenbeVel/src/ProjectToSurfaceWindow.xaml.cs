/*
 * Window code-behind whose only work is loading its XAML-defined layout.
 */
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class ProjectToSurfaceWindow : BaseAQWindow
    {
        public ProjectToSurfaceWindow()
        {
            InitializeComponent();
        }
    }
}

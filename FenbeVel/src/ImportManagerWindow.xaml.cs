using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class ImportManagerWindow : BaseAQWindow
    {
        /// <summary>
        /// Window for managing CAD imports and links; the content is set up by the generated
        /// InitializeComponent.
        /// </summary>
        public ImportManagerWindow()
        {
            this.InitializeComponent();
        }
    }
}

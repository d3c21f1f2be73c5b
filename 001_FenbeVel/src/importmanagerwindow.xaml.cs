using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class ImportManagerWindow : BaseAQWindow
    {
        /// <summary>
        /// Window for managing image imports; the content is set up by the generated
        /// InitializeComponent.
        /// </summary>
        public ImportManagerWindow()
        {
            this.InitializeComponent();
        }
    }
}

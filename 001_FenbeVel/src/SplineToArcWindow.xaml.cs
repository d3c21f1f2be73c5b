using FenbeVel.WPF;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    public partial class SplineToArcWindow : BaseAQWindow
    {
        /// <summary>
        /// All behaviour lives in SplineToArcViewModel, which the command sets as DataContext.
        /// </summary>
        public SplineToArcWindow()
        {
            InitializeComponent();
        }
    }
}

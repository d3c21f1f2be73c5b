using System.Windows.Controls;

namespace FenbeVel.WPF.Controls
{
    /// <summary>Edits the waveform settings (offsets, factor, flip, rotation) of its DataContext.</summary>
    public partial class ParameterAdjusterPanel : UserControl
    {
        public ParameterAdjusterPanel()
        {
            InitializeComponent();
        }
    }
}

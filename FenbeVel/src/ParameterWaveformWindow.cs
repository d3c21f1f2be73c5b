/*
 * WPF window for the waveform tool; it builds its view model from the Revit UI document and passes
 * itself in for UI-thread dispatching.
 */
using FenbeVel.WPF;
using Autodesk.Revit.UI;
using System.Windows;

namespace FenbeVel
{
    public partial class ParameterWaveformWindow : BaseAQWindow
    {
        public ParameterWaveformWindow(UIDocument uidoc)
        {
            InitializeComponent();
            DataContext = new ParameterWaveformViewModel(uidoc, this);
        }
    }
}

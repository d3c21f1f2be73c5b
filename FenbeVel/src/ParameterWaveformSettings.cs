/*
 * Plain settings object saved and loaded under Key by the waveform view model; its defaults equal
 * the view model's field initializers, with ActiveTabIndex starting at zero in both.
 */
namespace FenbeVel
{
    public class ParameterWaveformSettings
    {
        public const string Key = "ParameterWaveform";
        
        public int ActiveTabIndex { get; set; }
        public string SelectedWaveform { get; set; } = "Sine Wave";
        public string SelectedScope { get; set; } = "Selection";
        public double MinValue { get; set; } = 100;
        public double MaxValue { get; set; } = 1000;
        public double FactorValue { get; set; } = 1.0;
    }
}

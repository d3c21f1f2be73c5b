/*
 * Holds the whole Wave Curtain Panel UI state as one object, saved under the single slot named by
 * Key. Property initialisers give the starting values for scope, frame axis, rotation, spiral and
 * wave settings.
 */
namespace FenbeVel
{
    /// <summary>
    /// Settings for the Wave Curtain Panel — the whole panel UI state in a
    /// single entry (the <see cref="WaveCurtainPanelSettings.Key"/> slot).
    /// </summary>
    public class WaveCurtainPanelSettings
    {
        public const string Key = "WaveCurtainPanel";

        /// <summary>
        /// Zero selects the first tab by default.
        /// </summary>
        public int ActiveTabIndex { get; set; } = 0;
        public string SelectedScope { get; set; } = "Selection";
        public bool SelectByType { get; set; }
        public bool WallSelectByWall { get; set; } = true;
        public bool EnablePanelSwap { get; set; }
        /// <summary>
        /// Defaults to 0.7, the same value the engine options use for SwapThreshold.
        /// </summary>
        public double SwapThreshold { get; set; } = 0.7;
        public string TargetParameter { get; set; }

        // Frame (axis)
        public bool UAxisIsX { get; set; } = true;

        // Rotation tab
        public bool RotationEnable { get; set; } = true;
        public string RotationMode { get; set; } = "Wave";
        /// <summary>
        /// Kept in degrees here, while the engine options take the maximum rotation in radians.
        /// </summary>
        public double MaxRotationDeg { get; set; } = 15.0;
        public bool RotationFromCenter { get; set; }
        public string SpiralAxis { get; set; } = "Row (horizontal — twist along U)";
        public double SpiralPitchMm { get; set; } = 6000;
        public double SpiralRadiusMm { get; set; } = 1000;

        // Wave tab
        public string SelectedWaveMode { get; set; } = "Standard Sine";
        public double FrequencyMm { get; set; } = 3000.0;
        public int RandomSeed { get; set; } = 42;
        public bool UseFalloff { get; set; } = true;
        public double FalloffWaves { get; set; } = 3.0;
        public bool AmpFromCenter { get; set; }
        public double WaveAngleDeg { get; set; } = 0.0;
        public double PhaseAlignment { get; set; } = 0.0;
        public double WaveNoise { get; set; } = 0.0;
    }
}

/*
 * Holds the wave louver options with their defaults, grouped into beam spacing, wave shape and
 * depth, falloff and randomness, and direction and depth options. A constant key string sits
 * alongside them. The wave mode, reference direction and depth mode are chosen by text, so their
 * default strings must match the option names used elsewhere.
 */
using FenbeVel.Lib;

namespace FenbeVel
{
    public class WaveLouverSettings
    {
        /// <summary>
        /// A const, so every use compiles this exact string in.
        /// </summary>
        public const string Key = "WaveLouver";

        // [Level 1] 梁系统
        public double Spacing { get; set; } = 150.0;
        public double Thickness { get; set; } = 20.0;
        public double RotationAngle { get; set; } = 0.0;

        // [Level 2] 波函数与深度
        public string SelectedWaveMode { get; set; } = "Attractor (Sin)"; 
        public double BaseDepth { get; set; } = 50.0;
        /// <summary>
        /// Defaults differ from BaseDepth (50 against 5), so start and end depths are set
        /// separately.
        /// </summary>
        public double EndBaseDepth { get; set; } = 5.0;
        public double Amplitude { get; set; } = 100.0;
        public double Frequency { get; set; } = 1000.0;
        public double WaveNoise { get; set; } = 0.0;
        public double PhaseAlignment { get; set; } = 0.0;

        // [Level 3] 衰减与随机填充
        public double FalloffWaves { get; set; } = 3.0;
        public bool UseFalloff { get; set; } = true;
        public bool UseSplineFade { get; set; } = true;
        public int RandomSeed { get; set; } = 1;
        public bool IsPhaseRandom { get; set; } = false;

        // 高阶系统设置
        public string SelectedReferenceDirection { get; set; } = "World Vertical"; 
        public bool IsSmartSync { get; set; } = true; 
        public bool FlipNormal { get; set; } = false; 
        public string SelectedDepthMode { get; set; } = "Global Reference"; 
        public bool IsSteppedProfile { get; set; } = false; // 台阶/平滑 切换标志位
    }
}

/*
 * Mutable settings for the wave-tile window. It holds the selected modes, tile, joint and depth
 * sizes, wave parameters, random brick, masonry and stone ranges, and per-brick wave options.
 * Every property has a public setter, and lengths are in millimetres, unlike the feet used by the
 * execute options. Most properties start from fixed defaults, so a fresh instance already
 * describes a 300 × 300 mm grid tile with 10 mm joints.
 */
namespace FenbeVel;

public class WaveTileSettings
{
    /// <summary>
    /// A const is copied into each referencing assembly at compile time.
    /// </summary>
    public const string Key = "WaveTile";

    /// <summary>False: fade around the surface. True: fade at the end of the spline / sketch line.</summary>
    public bool UseEndBaseDepth { get; set; }
    public double PhaseAlignment { get; set; }
    public bool IsPhaseRandom { get; set; }
    public double WaveNoise { get; set; }
    public double SplineFadeLengthMm { get; set; }
    public bool FlipNormal { get; set; }
    public double RotationAngle { get; set; }

    /// <summary>Brick mode — offset alternate rows by half a brick (running bond, like masonry).</summary>
    public bool AlternateBrickDirection { get; set; }

    /// <summary>Brick mode — vary brick width between rows (Random Masonry)</summary>
    public bool EnableRandomBrickWidth { get; set; }
    /// <summary>Brick mode — vary brick height between rows (Random Masonry)</summary>
    public bool EnableRandomBrickHeight { get; set; }

    /// <summary>Active tab: 0 = Tile Splitting, 1 = Brick Splitting</summary>
    public int ActiveTabIndex { get; set; }

    // ========= Full field persistence =========
    public string SelectedWaveMode { get; set; } = "Standard Sine";
    /// <summary>
    /// Mode choices are kept as display-style strings rather than enums.
    /// </summary>
    public string SelectedReferenceDirection { get; set; } = "Face V";
    public string SelectedLayoutMode { get; set; } = "Grid";
    public string SelectedTileShape { get; set; } = "Rectangle";
    public string SelectedTileSurfaceMode { get; set; } = "Flat";
    /// <summary>
    /// Converted at 304.8 mm per foot, the default 300 mm is about 0.984 ft.
    /// </summary>
    public double TileWidthMm { get; set; } = 300;
    public double TileHeightMm { get; set; } = 300;
    public double JointHorizontalMm { get; set; } = 10;
    public double JointVerticalMm { get; set; } = 10;
    public double BaseDepthMm { get; set; } = 50;
    public double EndBaseDepthMm { get; set; } = 50;
    public double AmplitudeMm { get; set; } = 100;
    public double FrequencyMm { get; set; } = 2000;
    /// <summary>
    /// The seed defaults to 42.
    /// </summary>
    public int RandomSeed { get; set; } = 42;
    public bool UseFalloff { get; set; } = true;
    public double FalloffWaves { get; set; } = 3;
    public bool UseSplineFade { get; set; } = true;
    public double HerringboneAngle { get; set; } = 45;
    public bool IsSmartSync { get; set; } = true;

    // Brick / masonry layout limits (stored in mm for JSON)
    public double BrickOffsetPercent { get; set; } = 50;
    public string BrickStartRowMode { get; set; } = "Full Tile";
    /// <summary>
    /// The random brick width range spans 180 to 420 mm, and this class does not enforce that a
    /// minimum stays at or below its maximum.
    /// </summary>
    public double RandomBrickWidthMinMm { get; set; } = 180;
    public double RandomBrickWidthMaxMm { get; set; } = 420;
    /// <summary>
    /// Each minimum generated size is 5 mm.
    /// </summary>
    public double MinGeneratedBrickWidthMm { get; set; } = 5;
    public double RandomBrickHeightMinMm { get; set; } = 220;
    public double RandomBrickHeightMaxMm { get; set; } = 380;
    public double MinGeneratedBrickHeightMm { get; set; } = 5;

    public double RandomMasonryWidthMinMm { get; set; } = 180;
    public double RandomMasonryWidthMaxMm { get; set; } = 520;
    public double RandomMasonryHeightMinMm { get; set; } = 120;
    public double RandomMasonryHeightMaxMm { get; set; } = 360;
    public double RandomMasonryDepthMinMm { get; set; } = 30;
    public double RandomMasonryDepthMaxMm { get; set; } = 120;
    public double MinGeneratedMasonryWidthMm { get; set; } = 5;
    public double MinGeneratedMasonryHeightMm { get; set; } = 5;
    /// <summary>
    /// The row jitter is a whole-number percent, 35 by default.
    /// </summary>
    public double RandomMasonryRowJitterPercent { get; set; } = 35;

    public double RandomStoneWidthMinMm { get; set; } = 180;
    public double RandomStoneWidthMaxMm { get; set; } = 620;
    public double RandomStoneHeightMinMm { get; set; } = 120;
    public double RandomStoneHeightMaxMm { get; set; } = 420;
    public double RandomStoneDepthMinMm { get; set; } = 30;
    public double RandomStoneDepthMaxMm { get; set; } = 140;
    public double MinGeneratedStoneWidthMm { get; set; } = 5;
    public double MinGeneratedStoneHeightMm { get; set; } = 5;
    /// <summary>
    /// The stone fill target is a whole-number percent (55), and the attempt count (2500) is an
    /// integer count.
    /// </summary>
    public double RandomStoneFillPercent { get; set; } = 55;
    public int RandomStoneMaxPlacementAttempts { get; set; } = 2500;

    // ========= Brick Splitting (per-brick wave) =========
    public double WaveBrickWidthMm { get; set; } = 240;
    /// <summary>
    /// A default wave brick is 240 × 80 × 50 mm, with 12 mm joints both ways.
    /// </summary>
    public double WaveBrickHeightMm { get; set; } = 80;
    public double WaveBrickDepthMm { get; set; } = 50;
    public double WaveBrickJointMm { get; set; } = 12;
    public double WaveBrickVerticalJointMm { get; set; } = 12;
    /// <summary>
    /// A default of 50 means half a brick.
    /// </summary>
    public double WaveBrickOffsetPercent { get; set; } = 50;

    public bool TileKeepWhole { get; set; }
    public bool WaveBrickKeepWhole { get; set; }

    public bool WaveBrickEnableSpacingWave { get; set; } = true;
    /// <summary>
    /// Spacing variation tops out at 60 mm by default.
    /// </summary>
    public double WaveBrickSpacingMaxMm { get; set; } = 60;

    public bool WaveBrickEnableRotationWave { get; set; } = true;
    public bool WaveBrickRotationEnable { get; set; } = true;
    /// <summary>
    /// This property has no initializer, so it is null on a new instance until something sets it.
    /// </summary>
    public string WaveBrickRotationMode { get; set; }
    /// <summary>
    /// The spiral axis is stored as display text, whereas the execute options hold it as the
    /// boolean WaveBrickSpiralAlongU.
    /// </summary>
    public string WaveBrickSpiralAxis { get; set; } = "Row (horizontal — twist along U)";
    /// <summary>
    /// The spiral pitch defaults to 3000 mm and the radius to 1000 mm.
    /// </summary>
    public double WaveBrickSpiralPitchMm { get; set; } = 3000;
    public double WaveBrickSpiralRadiusMm { get; set; } = 1000;
    public int WaveBrickSpiralSineCount { get; set; } = 12;
    public double WaveBrickSpiralSineAmpMm { get; set; } = 800;
    public bool WaveBrickSpiralAutoSine { get; set; }
    public double WaveBrickSpiralSineCycles { get; set; } = 2.0;
    /// <summary>
    /// Angles here are in degrees, so the default 12° is about 0.2094 radians, the unit used by
    /// WaveBrickRotationAmpRadians.
    /// </summary>
    public double WaveBrickRotationAmpDeg { get; set; } = 12;
    public string WaveBrickReferenceDirection { get; set; } = "Auto (Vertical)";

    /// <summary>
    /// Both wave angles default to 0°.
    /// </summary>
    public double WaveAngleDeg { get; set; } = 0;
    public bool WaveBrickRotationFromCenter { get; set; }
    public double WaveBrickWaveAngleDeg { get; set; } = 0;
    public double WaveBrickRotationAngleDeg { get; set; } = 0;
    public bool WaveBrickAmpFromCenter { get; set; }
    public bool WaveBrickAmpModEnable { get; set; }
    public double WaveBrickAmpModWavelengthMm { get; set; } = 1500;
    /// <summary>
    /// The modulation depth is a whole-number percent, 60 by default, alongside a 1500 mm
    /// wavelength.
    /// </summary>
    public double WaveBrickAmpModDepthPercent { get; set; } = 60;

    // ========= Tile Surface Wave – Amplitude & Wave Angle (Section 5b) =========
    public bool TileAmpFromCenter { get; set; }
    public bool TileAmpModEnable { get; set; }
    /// <summary>Default wavelength for Tiling (mm).</summary>
    public double TileAmpModWavelengthMm { get; set; } = 2000;
    /// <summary>
    /// The tile modulation depth is a whole-number percent, 60 by default.
    /// </summary>
    public double TileAmpModDepthPercent { get; set; } = 60;
}

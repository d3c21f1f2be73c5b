/*
 * Carries every input one wave-tile run needs: the layout and tile shape, tile and joint sizes,
 * random brick, masonry and stone ranges, per-brick wave, spiral and amplitude-modulation
 * settings, and the target face with its transform, rotation and material. Every property is
 * init-only, so the values are fixed once an object initializer finishes. The list properties
 * start as empty lists, and their contents can still change after that. Lengths carry a Feet
 * suffix, matching Revit's internal length unit, while the parallel settings class stores
 * millimetres.
 */
using Autodesk.Revit.DB;

namespace FenbeVel;

public sealed class WaveTileExecuteOptions
{
    /// <summary>
    /// All Feet values are in decimal feet, so a 300 mm tile arrives as 300 / 304.8 ≈ 0.984.
    /// </summary>
    public double TileWidthFeet { get; init; }
    public double TileHeightFeet { get; init; }
    public double JointHorizontalFeet { get; init; }
    public double JointVerticalFeet { get; init; }
    public bool AlternateBrickDirection { get; init; }

    /// <summary>
    /// The layout, shape, start-row, reference-direction and surface choices are plain strings, so
    /// a caller that sets none gets "Grid", "Rectangle", "Full Tile", "Face V" and "Flat".
    /// </summary>
    public string LayoutMode { get; init; } = "Grid";
    public string TileShape { get; init; } = "Rectangle";
    /// <summary>
    /// Offsets are whole-number percents, so the default 50 means half rather than 0.5.
    /// </summary>
    public double BrickOffsetPercent { get; init; } = 50d;
    public string BrickStartRowMode { get; init; } = "Full Tile";
    public bool EnableRandomBrickWidth { get; init; }
    public double RandomBrickWidthMinFeet { get; init; }
    public double RandomBrickWidthMaxFeet { get; init; }
    public double MinGeneratedBrickWidthFeet { get; init; }
    public bool EnableRandomBrickHeight { get; init; }
    public double RandomBrickHeightMinFeet { get; init; }
    public double RandomBrickHeightMaxFeet { get; init; }
    public double MinGeneratedBrickHeightFeet { get; init; }

    public double RandomMasonryWidthMinFeet { get; init; }
    public double RandomMasonryWidthMaxFeet { get; init; }
    public double RandomMasonryHeightMinFeet { get; init; }
    public double RandomMasonryHeightMaxFeet { get; init; }
    public double RandomMasonryDepthMinFeet { get; init; }
    public double RandomMasonryDepthMaxFeet { get; init; }
    public double MinGeneratedMasonryWidthFeet { get; init; }
    public double MinGeneratedMasonryHeightFeet { get; init; }
    public double RandomMasonryRowJitterPercent { get; init; }

    public double RandomStoneWidthMinFeet { get; init; }
    public double RandomStoneWidthMaxFeet { get; init; }
    public double RandomStoneHeightMinFeet { get; init; }
    public double RandomStoneHeightMaxFeet { get; init; }
    public double RandomStoneDepthMinFeet { get; init; }
    public double RandomStoneDepthMaxFeet { get; init; }
    public double MinGeneratedStoneWidthFeet { get; init; }
    public double MinGeneratedStoneHeightFeet { get; init; }
    public double RandomStoneFillPercent { get; init; }
    public int RandomStoneMaxPlacementAttempts { get; init; }

    public bool TileKeepWhole { get; init; }
    public bool WaveBrickKeepWhole { get; init; }
    public bool IsWaveBrickMode { get; init; }

    // Per-brick wave
    public double WaveBrickWidthFeet { get; init; }
    public double WaveBrickHeightFeet { get; init; }
    public double WaveBrickDepthFeet { get; init; }
    public double WaveBrickJointFeet { get; init; }
    public double WaveBrickVerticalJointFeet { get; init; }
    public double WaveBrickOffsetPercent { get; init; } = 50d;
    public bool WaveBrickEnableSpacingWave { get; init; }
    public double WaveBrickSpacingMaxFeet { get; init; }
    public bool WaveBrickEnableRotationWave { get; init; }
    /// <summary>
    /// This amplitude is in radians, whereas the settings class keeps its rotation amplitude in
    /// degrees.
    /// </summary>
    public double WaveBrickRotationAmpRadians { get; init; }
    public bool WaveBrickRotationFromCenter { get; init; }

    // Per-brick wave — Spiral mode (Twist 3D)
    public bool WaveBrickSpiralEnable { get; init; }
    public bool WaveBrickSpiralAlongU { get; init; }
    public double WaveBrickSpiralPitchFeet { get; init; }
    public double WaveBrickSpiralRadiusFeet { get; init; }
    public bool WaveBrickSpiralAutoSine { get; init; }
    public double WaveBrickSpiralSineAmpFeet { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so the list can be read and enumerated without a
    /// null check unless a caller assigns null.
    /// </summary>
    public List<XYZ> WaveBrickSpiralPoints { get; init; } = new();
    public int WaveBrickSpiralSineCount { get; init; } = 12;
    public double WaveBrickSpiralSineCycles { get; init; } = 2.0;
    public List<XYZ> WaveBrickSpiralSineEndpoints { get; init; } = new();

    // Per-brick wave — Amplitude & Wave Angle
    public bool WaveBrickAmpFromCenter { get; init; }
    public bool WaveBrickAmpModEnable { get; init; }
    public double WaveBrickAmpModWavelengthFeet { get; init; }
    public double WaveBrickAmpModDepth { get; init; }

    // Tile surface wave — Amplitude & Wave Angle
    public bool TileAmpFromCenter { get; init; }
    public bool TileAmpModEnable { get; init; }
    public double TileAmpModWavelengthFeet { get; init; }
    public double TileAmpModDepth { get; init; }

    public double BaseDepthFeet { get; init; }
    public double AmplitudeFeet { get; init; }
    public bool UseEndBaseDepth { get; init; }
    public double EndBaseDepthFeet { get; init; }
    public bool HasCustomOrigin { get; init; }
    /// <summary>
    /// Nullable and paired with HasCustomOrigin, so a set flag does not by itself guarantee a
    /// point.
    /// </summary>
    public XYZ? CustomOriginPoint { get; init; }
    /// <summary>
    /// Defaults to null despite its non-nullable type, so reading it before an initializer sets it
    /// yields null.
    /// </summary>
    public Face Face { get; init; } = null!;
    /// <summary>
    /// Identity leaves face coordinates unchanged when no transform is supplied.
    /// </summary>
    public Transform FaceTransform { get; init; } = Transform.Identity!;
    public double RotationRadians { get; init; }
    public bool FlipNormal { get; init; }
    public bool IsSmartSync { get; init; }
    public string StableReference { get; init; } = string.Empty;
    public string ReferenceDirection { get; init; } = "Face V";
    public double HerringboneAngle { get; init; } = 45d;
    /// <summary>
    /// InvalidElementId is the default when no material is chosen.
    /// </summary>
    public ElementId MaterialId { get; init; } = ElementId.InvalidElementId;
    public string TileSurfaceMode { get; init; } = "Flat";
    public List<ElementId> SplineElementIds { get; init; } = new();
    /// <summary>
    /// A fresh AQWaveOptions instance is created for each options object, so two runs do not share
    /// one by default.
    /// </summary>
    public AQWaveOptions WaveOptions { get; init; } = new();
}

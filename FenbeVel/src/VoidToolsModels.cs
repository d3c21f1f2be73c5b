/*
 * Void tool zones (full face, quadrants, center, model lines) and peak falloff curve shapes.
 */
namespace FenbeVel
{
    public enum VoidToolsZone
    {
        FullFace,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Center,
        ModelLines
    }

    public enum PeakFalloffProfile
    {
        Cosine,
        Gaussian,
        Linear
    }
}

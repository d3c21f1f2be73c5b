/*
 * Color mode (random or base tone) and target (shading or surface pattern).
 */
namespace FenbeVel
{
    public enum RGBMaterialUniqueColorMode
    {
        RandomColors,
        BaseTone
    }

    public enum RGBMaterialTargetMode
    {
        Shading,
        SurfacePattern
    }
}

/*
 * Sweep path source: pick an existing path or sketch one on a level.
 */
namespace FenbeVel
{
    public enum SweepPathMode
    {
        PickPath,
        SketchOnLevel
    }
}

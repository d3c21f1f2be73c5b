/*
 * Whether the wall base is set automatically or by hand.
 */
namespace FenbeVel
{
    public enum WallBaseMode
    {
        Auto,
        Manual
    }
}

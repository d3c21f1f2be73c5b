/*
 * Internal choice of frame: follow the wall curve or use world axes.
 */
namespace FenbeVel
{
    internal enum WCPFrameKind
    {
        WallCurve,
        WorldAxis
    }
}

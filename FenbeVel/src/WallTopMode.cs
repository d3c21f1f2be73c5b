/*
 * Wall top set by unconnected height or up to a level.
 */
namespace FenbeVel
{
    public enum WallTopMode
    {
        UnconnectedHeight,
        UpToLevel
    }
}

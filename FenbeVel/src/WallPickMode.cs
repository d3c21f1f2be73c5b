/*
 * Wall placement above or below, and picking by line or wall.
 */
namespace FenbeVel
{
    public enum WallPlacement
    {
        Above,
        Below
    }

    public enum WallPickMode
    {
        PickLine,
        SelectWall
    }
}

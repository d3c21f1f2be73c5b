/*
 * Four grid operations: swap or set bubbles, and toggle or set extents.
 */
namespace FenbeVel
{
    public enum ChangeBubbleGridOperation
    {
        SwapBubbles,
        ToggleGridExtents,
        SetBubbles,
        SetExtents
    }
}

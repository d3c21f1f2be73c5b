/*
 * Legend category buckets; Wall comes after Other, so its value is 5.
 */
namespace FenbeVel
{
    public enum LegendCatBucket
    {
        DoorWindow,
        Column,
        Beam,
        Foundation,
        Other,
        Wall
    }
}

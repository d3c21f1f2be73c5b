/*
 * Gap options: LoBanAdvisorScope and LoBanAdvisorSource are plain int constants starting at 0,
 * alongside enums for gap reference (ceiling or room) and scope.
 */
namespace FenbeVel
{
    public static class LoBanAdvisorScope
    {
        public const int Selection = 0;
        public const int ActiveView = 1;
    }

    public static class LoBanAdvisorSource
    {
        public const int Manual = 0;
        public const int Dimensions = 1;
        public const int Openings = 2;
    }

    public enum GapReferenceMode
    {
        Ceiling,
        Room
    }

    public enum GapScope
    {
        ActiveView,
        Selection,
        EntireModel
    }
}

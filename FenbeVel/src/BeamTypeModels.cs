/*
 * Three option sets: beam elevation scope, the rule for picking a level, and boundary mode (full
 * perimeter or trench ends).
 */
namespace FenbeVel
{
    public enum BeamElevationScope
    {
        ActiveView,
        Selection,
        EntireModel
    }

    public enum BeamLevelMode
    {
        SpecificLevel,
        NearestLevelBelow,
        AssociatedLevel,
        StoryLevelBelow
    }

    public enum BoundaryMode
    {
        FullPerimeter,
        TrenchEnds
    }
}

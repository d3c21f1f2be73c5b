/*
 * Option sets for roof, slab edge and terrain tools: how a roof fascia or slab edge is made, which
 * roof tab is shown, the profile anchor point, the door canopy slope, and terrain blend, cut/fill,
 * output, crest, foot and height settings, plus a face tool mode.
 */
namespace FenbeVel
{
    public enum RoofFasciaCreationMode
    {
        Basic,
        UseLoadedProfile,
        UseDetailLineProfile
    }

    public enum RoofToolTab
    {
        ExistingRoof,
        DoorCanopy
    }

    public enum SlabEdgeCreationMode
    {
        UseRailing,
        UseLoadedProfile,
        UseDetailLineProfile
    }

    /// <summary>
    /// The nine anchors form a 3×3 grid read row by row from the top, so TopLeft is 0 and Center is
    /// 4.
    /// </summary>
    public enum SlabEdgeProfileAnchor
    {
        TopLeft,
        TopMiddle,
        TopRight,
        MiddleLeft,
        Center,
        MiddleRight,
        BottomLeft,
        BottomMiddle,
        BottomRight
    }

    public enum PointElevationMode
    {
        Bottom,
        Top
    }

    public enum DoorCanopySlopeDirection
    {
        AwayFromWall,
        TowardWall
    }

    public enum TerrainBlendMode
    {
        Sum,
        Max
    }

    public enum TerrainAdjustMode
    {
        Both,
        FillOnly,
        CutOnly
    }

    public enum TerrainOutputMode
    {
        CreateNew,
        EditExisting
    }

    public enum TerrainCrestKind
    {
        Point,
        Lines,
        Loop
    }

    public enum TerrainFootKind
    {
        Width,
        AutoBoundary,
        Loop
    }

    public enum TerrainHeightReference
    {
        TopPlane,
        FromLevel
    }

    public enum FaceToolMode
    {
        Pick,
        Paint,
        Remove
    }
}

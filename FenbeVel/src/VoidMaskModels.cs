/*
 * Void batch, placement and size distribution options; each value carries a Description attribute
 * with a readable label, e.g. FocalGradient is labelled "Focal Gradient".
 */
using System.ComponentModel;

namespace FenbeVel
{
    public enum VoidBatchMode
    {
        [Description("Create New")]
        CreateNew,
        [Description("Sync")]
        Sync
    }

    public enum VoidPlacementMode
    {
        [Description("Fixed Count")]
        FixedCount,
        [Description("Organic Fill")]
        OrganicFill
    }

    public enum SizeDistributionMode
    {
        [Description("Uniform")]
        Uniform,
        [Description("Focal Gradient")]
        FocalGradient,
        [Description("Center Larger")]
        CenterLarger,
        [Description("Center Smaller")]
        CenterSmaller,
        [Description("Edge Fade")]
        EdgeFade
    }
}

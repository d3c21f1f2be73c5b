/*
 * Holds the settings for one slab-edge generation run as a set of mutable properties, with
 * defaults filled in so a caller sets only what differs.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Input for every supported slab-edge generation method.
    /// </summary>
    public sealed class SlabEdgeRequest
    {
        public ElementId FloorId { get; set; }
        /// <summary>
        /// Unchosen Revit ids default to InvalidElementId rather than null; FloorId alone has no
        /// initializer, so it starts null.
        /// </summary>
        public ElementId LoadedProfileSymbolId { get; set; } = ElementId.InvalidElementId;
        public ElementId RailingTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Optional selected planar curves.
        /// </summary>
        public IReadOnlyList<ElementId> DetailProfileCurveIds { get; set; } = Array.Empty<ElementId>();

        public SlabEdgeCreationMode Mode { get; set; } = SlabEdgeCreationMode.UseLoadedProfile;
        public SlabEdgeProfileAnchor ProfileAnchor { get; set; } = SlabEdgeProfileAnchor.BottomLeft;
        /// <summary>
        /// The level offset is named in feet, while the profile offsets below are named in
        /// millimetres, so callers must not mix the two.
        /// </summary>
        public double LevelOffsetFeet { get; set; }
        public double ProfileRotationAngle { get; set; }
        public double ProfileHorizontalOffsetMm { get; set; }
        public double ProfileVerticalOffsetMm { get; set; }
        public int ArcApproxSegmentCount { get; set; } = 16;
        public bool ReplaceExistingGeneratedShape { get; set; } = true;
    }
}

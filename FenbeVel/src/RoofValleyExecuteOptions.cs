/*
 * Init-only settings for one roof valley member built from two faces. Each face carries its own
 * transform and stable reference string, while the profile, offsets, material and sync flag are
 * given once for the single member.
 */
using Autodesk.Revit.DB;

namespace FenbeVel
{
    internal sealed class RoofValleyExecuteOptions
    {
        /// <summary>
        /// FamilySymbolId defaults to null, whereas MaterialId defaults to
        /// ElementId.InvalidElementId.
        /// </summary>
        public ElementId FamilySymbolId { get; init; }
        public string CreationMode { get; init; } = "DirectShape";

        public Face? Face1 { get; init; }
        /// <summary>
        /// Unset transforms are Transform.Identity rather than null, for both faces.
        /// </summary>
        public Transform FaceTransform1 { get; init; } = Transform.Identity;
        public string StableReference1 { get; init; } = string.Empty;

        public Face? Face2 { get; init; }
        public Transform FaceTransform2 { get; init; } = Transform.Identity;
        public string StableReference2 { get; init; } = string.Empty;

        public string ProfileType { get; init; } = "Rectangle";
        public double WidthMm { get; init; } = 150;
        public double HeightMm { get; init; } = 250;
        public double ThicknessMm { get; init; } = 10;
        public double FlangeThicknessMm { get; init; }
        public double WebThicknessMm { get; init; }
        public double FilletRadiusMm { get; init; }

        public bool IsCutEnds { get; init; } = true;
        public double ZOffsetMm { get; init; }
        public double EndOffsetMm { get; init; }
        public bool IsSmartSync { get; init; } = true;

        public ElementId MaterialId { get; init; } = ElementId.InvalidElementId;
    }
}

/*
 * An init-only bag of settings for one roof truss run. It holds the host face and its transform, a
 * custom origin, and then two parallel groups of member settings: the unsuffixed ones for the
 * primary members and the ones ending in 2 for the second direction, which Is2Way switches on.
 * Nothing here checks or converts values.
 */
using Autodesk.Revit.DB;

namespace FenbeVel
{
    internal sealed class RoofTrussExecuteOptions
    {
        public bool IsSmartSync { get; init; } = true;

        public Face? Face { get; init; }
        public bool HasCustomOrigin { get; init; }
        public XYZ? CustomOriginPoint { get; init; }

        /// <summary>
        /// FamilySymbolId has no initializer, so it is null unless set, while MaterialId defaults
        /// to ElementId.InvalidElementId; the two ids therefore mark "unset" differently.
        /// </summary>
        public ElementId FamilySymbolId { get; init; }

        public ElementId MaterialId { get; init; } = ElementId.InvalidElementId;
        public double RotationRadians { get; init; }
        public bool FlipNormal { get; init; }

        public double StartOffsetMm { get; init; }
        public double EndOffsetMm { get; init; }
        public double BoundaryOffsetMm { get; init; }
        public double FlangeThicknessMm { get; init; }
        public double WebThicknessMm { get; init; }
        public double FilletRadiusMm { get; init; }
        public double ZOffsetMm { get; init; }

        public Transform FaceTransform { get; init; } = Transform.Identity;
        public string StableReference { get; init; } = string.Empty;
        public string CreationMode { get; init; } = "DirectShape";
        public string ReferenceDirection { get; init; } = "Face V";
        public string GridAlignment { get; init; } = "Left";
        public bool IsCutEnds { get; init; } = true;
        public double MinMemberLengthMm { get; init; } = 50;

        /// <summary>
        /// SpacingMm and MemberCount both carry defaults, so each holds a value whatever
        /// DistributionMode says.
        /// </summary>
        public string DistributionMode { get; init; } = "Spacing";
        public double SpacingMm { get; init; } = 1000;
        public int MemberCount { get; init; } = 5;

        public string ProfileType { get; init; } = "Rectangle";
        public double WidthMm { get; init; } = 50;
        public double HeightMm { get; init; } = 100;
        public double ThicknessMm { get; init; } = 5;

        public bool Is2Way { get; init; }

        /// <summary>
        /// This keeps the same split as the primary group: a null default here, and
        /// InvalidElementId for MaterialId2.
        /// </summary>
        public ElementId FamilySymbolId2 { get; init; }

        public ElementId MaterialId2 { get; init; } = ElementId.InvalidElementId;
        public double RotationRadians2 { get; init; }
        public bool FlipNormal2 { get; init; }

        public double StartOffsetMm2 { get; init; }
        public double EndOffsetMm2 { get; init; }
        public double BoundaryOffsetMm2 { get; init; }
        public double FlangeThicknessMm2 { get; init; }
        public double WebThicknessMm2 { get; init; }
        public double FilletRadiusMm2 { get; init; }

        public string CreationMode2 { get; init; } = "DirectShape";
        /// <summary>
        /// The secondary defaults differ from the primary ones: "Face U" instead of "Face V", 300
        /// spacing against 1000, a 40 by 40 by 4 profile against 50 by 100 by 5, and a ZOffsetMm2
        /// of 100 where ZOffsetMm is 0.
        /// </summary>
        public string ReferenceDirection2 { get; init; } = "Face U";
        public string GridAlignment2 { get; init; } = "Left";
        public bool IsCutEnds2 { get; init; } = true;
        public double MinMemberLengthMm2 { get; init; } = 50;

        public string DistributionMode2 { get; init; } = "Spacing";
        public double SpacingMm2 { get; init; } = 300;
        public int MemberCount2 { get; init; } = 5;

        public string ProfileType2 { get; init; } = "Rectangle";
        public double WidthMm2 { get; init; } = 40;
        public double HeightMm2 { get; init; } = 40;
        public double ThicknessMm2 { get; init; } = 4;

        public double ZOffsetMm2 { get; init; } = 100;
    }
}

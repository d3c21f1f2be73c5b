using Autodesk.Revit.DB;
using System;

namespace FenbeVel
{
    /// <summary>
    /// Pairs a Revit element id with a display name; Id may be null where no element backs the
    /// entry.
    /// </summary>
    public class FamilyItem
    {
        public ElementId? Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Roof Truss settings.
    /// </summary>
    public class RoofTrussSettings
    {
        /// <summary>
        /// Key under which these settings are stored and looked up; renaming it detaches previously
        /// saved values.
        /// </summary>
        public const string Key = "RoofTruss";

        /// <summary>Setting A: Rotation angle in degrees (0=Flat, 90=Edge).</summary>
        public double RotationAngle { get; set; } = 0;

        /// <summary>Setting A: Flip normal direction.</summary>
        public bool FlipNormal { get; set; } = false;

        /// <summary>Setting A: Start offset along centerline (mm).</summary>
        public double StartOffsetMm { get; set; } = 0;

        /// <summary>Setting A: End offset along centerline (mm).</summary>
        public double EndOffsetMm { get; set; } = 0;

        /// <summary>Setting A: Lateral offset from boundary lines (mm).</summary>
        public double BoundaryOffsetMm { get; set; } = 0;

        /// <summary>Setting A: Vertical offset (mm).</summary>
        public double ZOffsetMm { get; set; } = 0;

        /// <summary>Setting A: Creation Mode ("DirectShape" or "Family Instance").</summary>
        public string SelectedCreationMode { get; set; } = "DirectShape";

        /// <summary>Setting A: Selected Family ElementId string.</summary>
        public string SelectedFamilyIdStr { get; set; } = string.Empty;

        /// <summary>Setting A: Reference Direction mode.</summary>
        public string SelectedReferenceDirection { get; set; } = "Face V";

        /// <summary>Setting A: Grid Alignment mode.</summary>
        public string SelectedGridAlignment { get; set; } = "From Left";

        /// <summary>Setting A: Cut ends if clipped.</summary>
        public bool IsCutEnds { get; set; } = true;

        /// <summary>Setting A: Minimum member length to create (mm).</summary>
        public double MinMemberLengthMm { get; set; } = 50.0;

        /// <summary>Setting A: Distribution mode.</summary>
        public string SelectedDistributionMode { get; set; } = "By Spacing";
        
        /// <summary>Setting A: Spacing in mm.</summary>
        public double SpacingMm { get; set; } = 1000.0;

        /// <summary>Setting A: Count of members.</summary>
        public int MemberCount { get; set; } = 5;

        // === Profile Dimensions & Properties ===
        public string SelectedProfileType { get; set; } = "Solid Rect";
        /// <summary>
        /// Profile dimensions for Setting A, all in millimetres; which ones are used depends on
        /// SelectedProfileType.
        /// </summary>
        public double WidthMm { get; set; } = 50.0;
        public double HeightMm { get; set; } = 100.0;
        /// <summary>
        /// Wall thickness applies only to hollow profiles, so it must stay below half of WidthMm
        /// and HeightMm to leave a cavity.
        /// </summary>
        public double ThicknessMm { get; set; } = 5.0; // For Hollow Rect / Circle
        public double FlangeThicknessMm { get; set; } = 8.0; // I-Profile
        public double WebThicknessMm { get; set; } = 5.0;    // I-Profile
        public double FilletRadiusMm { get; set; } = 8.0;    // Profile Fillet

        /// <summary>
        /// Fields with suffix 2 mirror the Setting A fields for Setting B; keep both groups in step
        /// when adding a field.
        /// </summary>
        public double RotationAngle2 { get; set; } = 0;
        public bool FlipNormal2 { get; set; } = false;
        public double StartOffsetMm2 { get; set; } = 0;
        public double EndOffsetMm2 { get; set; } = 0;
        public double BoundaryOffsetMm2 { get; set; } = 0;
        /// <summary>
        /// When true, the Z offset for Setting B is derived and CustomZOffsetMm2 is used only when
        /// this is false.
        /// </summary>
        public bool IsAutoZOffset2 { get; set; } = true;
        public double CustomZOffsetMm2 { get; set; } = 100.0;
        public string SelectedCreationMode2 { get; set; } = "DirectShape";
        public string SelectedFamilyIdStr2 { get; set; } = string.Empty;
        /// <summary>
        /// Setting B defaults to Face U while Setting A defaults to Face V, so the two sets run
        /// crosswise by default.
        /// </summary>
        public string SelectedReferenceDirection2 { get; set; } = "Face U";
        public string SelectedGridAlignment2 { get; set; } = "From Left";

        public bool IsCutEnds2 { get; set; } = true;

        /// <summary>Setting B: Minimum member length to create (mm).</summary>
        public double MinMemberLengthMm2 { get; set; } = 50.0;

        public string SelectedDistributionMode2 { get; set; } = "By Spacing";
        /// <summary>
        /// Default spacing is 300 mm here against 1000 mm for Setting A, giving denser secondary
        /// members.
        /// </summary>
        public double SpacingMm2 { get; set; } = 300.0;
        public int MemberCount2 { get; set; } = 5;

        public string SelectedProfileType2 { get; set; } = "Solid Rect";
        /// <summary>
        /// Setting B profile defaults to a 40 x 40 mm section, smaller than the 50 x 100 mm of
        /// Setting A.
        /// </summary>
        public double WidthMm2 { get; set; } = 40.0;
        public double HeightMm2 { get; set; } = 40.0;
        public double ThicknessMm2 { get; set; } = 4.0;
        public double FlangeThicknessMm2 { get; set; } = 6.0;
        public double WebThicknessMm2 { get; set; } = 4.0;
        public double FilletRadiusMm2 { get; set; } = 6.0;

        /// <summary>2-Way Truss Configuration (Interconnected Two-Way)</summary>
        public bool Is2Way { get; set; } = false;

        /// <summary>Setting A: V-dimension Z offset (auto-calc or custom).</summary>
        public double ZOffsetMmV { get; set; } = 0;
        /// <summary>Setting A: V-dimension End offset in mm (start always 0).</summary>
        public double EndOffsetMmV { get; set; } = 0;

        /// <summary>Smart Sync V-Profile: Mirror Profile settings to V-dimension (default ON).</summary>
        public bool IsSmartSync { get; set; } = true;

        /// <summary>V-dimension (Grid V) Creation Mode.</summary>
        public string SelectedCreationModeV { get; set; } = "DirectShape";

        /// <summary>V-dimension (Grid V) Family Id.</summary>
        public string SelectedFamilyIdStrV { get; set; } = string.Empty;

        /// <summary>V-dimension (Grid V) Profile Type.</summary>
        public string SelectedProfileTypeV { get; set; } = "Solid Rect";

        /// <summary>V-dimension (Grid V) Geometric dimensions & properties.</summary>
        public double WidthMmV { get; set; } = 150.0;
        /// <summary>
        /// Suffix V fields describe the Grid V members used in the two-way layout; defaults are 150
        /// x 250 mm.
        /// </summary>
        public double HeightMmV { get; set; } = 250.0;
        public double ThicknessMmV { get; set; } = 10.0;
        public double FlangeThicknessMmV { get; set; } = 8.0;
        public double WebThicknessMmV { get; set; } = 5.0;
        public double FilletRadiusMmV { get; set; } = 8.0;

        /// <summary>V-dimension (Grid V) Profile Sync Mirroring flag.</summary>

        public bool IsSmartSyncV { get; set; } = true;
    }
}

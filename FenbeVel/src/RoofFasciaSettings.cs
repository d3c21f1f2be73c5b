/*
 * Holds the user's roof fascia choices. Element selections are kept as UniqueId strings, and
 * lengths are kept in millimetres.
 */
namespace FenbeVel
{
    public class RoofFasciaSettings
    {
        public const string Key = "RoofFascia";

        public string SelectedLoadedProfileUniqueId { get; set; }
        public string SelectedFasciaTypeUniqueId { get; set; }
        public string SelectedGutterTypeUniqueId { get; set; }
        public string SelectedLevelUniqueId { get; set; }

        /// <summary>
        /// The mode is stored as the enum member's name, the same text RoofFasciaResult.Summary
        /// compares against Basic.
        /// </summary>
        public string SelectedMode { get; set; } = RoofFasciaCreationMode.Basic.ToString();
        public string SelectedProfileAnchor { get; set; } = "BottomLeft";
        public int ArcApproxSegmentCount { get; set; } = 16;

        /// <summary>
        /// Offsets here are in millimetres, unlike RoofFasciaResult.TotalPerimeterFeet, which is in
        /// feet.
        /// </summary>
        public double LevelOffsetMm { get; set; } 
        public bool CreateUpperFascia { get; set; } = true;
        public bool CreateLowerGutter { get; set; }
        public bool FlipGutterEdge { get; set; }
        public bool FasciaIncludesLowerEaves { get; set; }
        public bool RestartFasciaPerEdge { get; set; }

        public double ProfileRotationAngle { get; set; }
        public double ProfileHorizontalOffsetMm { get; set; }
        public double ProfileVerticalOffsetMm { get; set; }
    }
}

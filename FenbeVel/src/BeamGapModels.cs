namespace FenbeVel
{
    /// <summary>
    /// Choices of one Beam Ceiling Gap run, taken from the window when the user presses Run.
    /// </summary>
    public class BeamGapOptions
    {
        public GapScope Scope { get; set; }
        public GapReferenceMode Mode { get; set; }
        /// <summary>
        /// Also search ceilings and floors in Revit links (Ceiling mode only).
        /// </summary>
        public bool IncludeLinks { get; set; }
        /// <summary>
        /// Downward search limit in millimetres; null means no limit.
        /// </summary>
        public double? MaxSearchMm { get; set; }
    }

    public class BeamGapResult
    {
        public bool Success { get; set; }
        public int BeamCount { get; set; }
        public int WrittenCount { get; set; }
        public int ErrorCount { get; set; }
        /// <summary>
        /// Beams with no ceiling or room found; they get the 999000 mm no-value mark.
        /// </summary>
        public int NoTargetCount { get; set; }
        public string Message { get; set; }
    }
}

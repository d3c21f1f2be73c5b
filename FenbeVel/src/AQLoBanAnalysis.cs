/*
 * Plain settable result record with no logic of its own. Success and Error carry the outcome, and
 * the other members describe where a measurement sits within a profile cycle and the good values
 * around it.
 */
namespace FenbeVel
{
    /// <summary>Geometric result only; no DWG, Revit UI, color or UCS data.</summary>
    public sealed class AQLoBanAnalysis
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public double MeasurementMm { get; set; }
        /// <summary>
        /// These four members have the same types as AQLoBanProfile's Kind, Id, DataVersion and
        /// CycleMm.
        /// </summary>
        public AQLoBanProfileKind ProfileKind { get; set; }
        public string ProfileId { get; set; }
        public string DataVersion { get; set; }
        public double CycleMm { get; set; }
        public double PositionMm { get; set; }
        public int PalaceIndex { get; set; }
        public string PalaceName { get; set; }
        public string SmallPalaceName { get; set; }
        public bool IsGood { get; set; }
        public bool IsBoundary { get; set; }
        public double PalaceStartMm { get; set; }
        public double PalaceEndMm { get; set; }
        public double NearestGoodMm { get; set; }
        public double DeltaToNearestGoodMm { get; set; }
        public double NextGoodBelowMm { get; set; }
        public double NextGoodAboveMm { get; set; }
        public string NextGoodBelowPalace { get; set; }
        public string NextGoodAbovePalace { get; set; }
    }
}

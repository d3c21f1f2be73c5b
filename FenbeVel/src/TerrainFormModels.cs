/*
 * Plain data models for a terrain-shaping form. TerrainFormResult gathers counters, messages,
 * volumes and timing for an operation. TerrainFormSettings holds default values and mode names,
 * with lengths in millimetres. TerrainPeakItem is an editable row for one peak that raises
 * PropertyChanged for data binding. ComboItem pairs a name and element id with an elevation.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenbeVel
{
    /// <summary>
    /// Counters start at zero and Messages is created with the object and has no setter, so callers
    /// can add to it without a null check.
    /// </summary>
    public class TerrainFormResult
    {
        public bool Success { get; set; }
        public int PeakCount { get; set; }
        public int GridPointCount { get; set; }
        public int AddedPointCount { get; set; }
        public int AdjustedPointCount { get; set; }
        public int SkippedPointCount { get; set; }
        public int ErrorCount { get; set; }
        public List<string> Messages { get; } = new List<string>();
        public double FillVolumeCubicFeet { get; set; }
        public double CutVolumeCubicFeet { get; set; }
        /// <summary>
        /// Holds the created element's id as a raw long rather than as an ElementId.
        /// </summary>
        public long CreatedElementIdValue { get; set; }
        public System.TimeSpan Elapsed { get; set; }

        /// <summary>
        /// Uses only the six counters; volumes, messages and Elapsed are left out, e.g. "Peaks:2
        /// Grid:100 Added:3 Adjusted:5 Skipped:0 Errors:0".
        /// </summary>
        public string Summary =>
            $"Peaks:{PeakCount} Grid:{GridPointCount} Added:{AddedPointCount} Adjusted:{AdjustedPointCount} Skipped:{SkippedPointCount} Errors:{ErrorCount}";
    }

    public class TerrainFormSettings
    {
        /// <summary>
        /// Constant name that this settings type exposes alongside its values.
        /// </summary>
        public const string Key = "TerrainForm";

        public double GridSpacingMm { get; set; } = 1000;
        public double DefaultHeightMm { get; set; } = 3000;
        public double DefaultTopRadiusMm { get; set; } = 2000;
        public double DefaultSlopeWidthMm { get; set; } = 8000;
        /// <summary>
        /// Profile, crest, foot, blend, reference and mode choices are kept as strings here, unlike
        /// the enum-typed properties on TerrainPeakItem.
        /// </summary>
        public string DefaultProfile { get; set; } = "Cosine";
        public string DefaultCrestKind { get; set; } = "Point";
        public string DefaultFootKind { get; set; } = "Width";
        public string BlendMode { get; set; } = "Max";
        public string HeightReference { get; set; } = "TopPlane";

        public string AdjustMode { get; set; } = "Both";
        public double CornerSoftMm { get; set; } = 1000;
        public double BoundaryCornerSoftMm { get; set; } = 1000;

        public double SculptInnerRadiusMm { get; set; } = 2000;
        public double SculptOuterRadiusMm { get; set; } = 5000;
        public string SculptMode { get; set; } = "Add";
        public string SculptProfile { get; set; } = "Cosine";
        /// <summary>
        /// SculptTopPlaneMm and SculptLevelValueMm have no initializer, so they default to 0.
        /// </summary>
        public double SculptTopPlaneMm { get; set; }
        public double SculptStepMm { get; set; } = 200;
        public bool SculptRaise { get; set; } = true;
        public double SculptLevelValueMm { get; set; }
    }

    /// <summary>
    /// Only properties with a backing field raise PropertyChanged; auto-properties such as Index,
    /// CrestKind, XMm and FootKind do not, nor do the derived text and flag properties.
    /// </summary>
    public class TerrainPeakItem : INotifyPropertyChanged
    {
        public int Index { get; set; }
        private double _heightMm;
        private double _topRadiusMm;
        private double _slopeWidthMm;
        private PeakFalloffProfile _profile;

        public TerrainCrestKind CrestKind { get; set; }

        public List<List<UV>> CrestPolylines { get; set; }

        public double XMm { get; set; }
        public double YMm { get; set; }

        public TerrainFootKind FootKind { get; set; }

        public List<List<UV>> FootLoops { get; set; }

        /// <summary>
        /// Point gives "Point"; any other kind gives its name plus the polyline count, e.g. three
        /// polylines give "(3)" after the name, and null polylines count as 0.
        /// </summary>
        public string CrestText =>
            CrestKind == TerrainCrestKind.Point
                ? "Point"
                : $"{CrestKind} ({CrestPolylines?.Count ?? 0})";

        public string FootText
        {
            get
            {
                // Any FootKind other than Width and AutoBoundary, Loop included, falls through to
                // "Loop".
                switch (FootKind)
                {
                    case TerrainFootKind.Width: return "Width";
                    case TerrainFootKind.AutoBoundary: return "Auto";
                    default: return "Loop";
                }
            }
        }

        public bool IsWidthFoot => FootKind == TerrainFootKind.Width;

        /// <summary>
        /// True only for the Loop foot kind.
        /// </summary>
        public bool IsSoftCornerRow => FootKind == TerrainFootKind.Loop;

        private TerrainHeightReference _heightReference;

        public TerrainHeightReference HeightReference
        {
            get => _heightReference;
            set
            {
                // Skips notification when the value is unchanged; otherwise IsFromLevelRow is also
                // announced because it is computed from the same field.
                if (_heightReference == value)
                    return;
                _heightReference = value;
                OnPropertyChanged(nameof(HeightReference));
                OnPropertyChanged(nameof(IsFromLevelRow));
            }
        }

        public bool IsFromLevelRow => _heightReference == TerrainHeightReference.FromLevel;

        private double _cornerSoftMm;

        public double CornerSoftMm
        {
            get => _cornerSoftMm;
            // Unlike HeightReference, this and the other numeric setters notify on every
            // assignment, even with an equal value.
            set { _cornerSoftMm = value; OnPropertyChanged(nameof(CornerSoftMm)); }
        }

        public double HeightMm
        {
            get => _heightMm;
            set { _heightMm = value; OnPropertyChanged(nameof(HeightMm)); }
        }

        public double TopRadiusMm
        {
            get => _topRadiusMm;
            set { _topRadiusMm = value; OnPropertyChanged(nameof(TopRadiusMm)); }
        }

        public double SlopeWidthMm
        {
            get => _slopeWidthMm;
            set { _slopeWidthMm = value; OnPropertyChanged(nameof(SlopeWidthMm)); }
        }

        public PeakFalloffProfile Profile
        {
            get => _profile;
            set { _profile = value; OnPropertyChanged(nameof(Profile)); }
        }

        /// <summary>
        /// Converts millimetres to metres with two decimals, e.g. XMm 12340 and YMm 500 give
        /// "(12.34; 0.50) m" under the current culture's separator.
        /// </summary>
        public string Position => $"({XMm / 1000.0:0.00}; {YMm / 1000.0:0.00}) m";

        private string _targetElevationText;
        private ComboItem _refLevel;

        public ComboItem RefLevel
        {
            get => _refLevel;
            set { _refLevel = value; OnPropertyChanged(nameof(RefLevel)); }
        }

        public string TargetElevationText
        {
            get => _targetElevationText;
            set { _targetElevationText = value; OnPropertyChanged(nameof(TargetElevationText)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call makes raising with no subscribers a no-op.
        /// </summary>
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class ComboItem
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        public double Elevation { get; set; }
    }
}

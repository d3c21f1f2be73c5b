/*
 * Carries the options for one export and the figures it reports back. EarthKmzRequest holds the
 * output path, the altitude offset, the massing and ground-relative switches, a level of detail
 * and optional grid overrides. EarthKmzResult holds counts, anchor coordinates, height range, file
 * size, elapsed time and messages, and Summary renders the main ones on one line.
 */
namespace FenbeVel
{
    /// <summary>
    /// Plain data in/out, no Revit and no WPF.
    /// </summary>
    public class EarthKmzRequest
    {
        public string OutputPath { get; set; }

        /// <summary>Metres.</summary>
        public double AltitudeOffsetM { get; set; }

        public bool MassingOnly { get; set; }

        public bool RelativeToGround { get; set; } = true;

        public int LevelOfDetail { get; set; } = 6;

        /// <summary>
        /// The overrides default to NaN, except K0, which defaults to 0.9999.
        /// </summary>
        public double OverrideLon0Deg { get; set; } = double.NaN;
        public double OverrideK0 { get; set; } = 0.9999;
        public double OverrideOriginEastingM { get; set; } = double.NaN;
        public double OverrideOriginNorthingM { get; set; } = double.NaN;
        public double OverrideTrueNorthDeg { get; set; } = double.NaN;
    }

    public class EarthKmzResult
    {
        public bool Success { get; set; }
        public int TriangleCount { get; set; }
        public int MaterialGroupCount { get; set; }
        public string GridSource { get; set; }

        public double GridResidualM { get; set; } = double.NaN;

        public double AnchorLatDeg { get; set; } = double.NaN;
        public double AnchorLonDeg { get; set; } = double.NaN;

        public double MinZM { get; set; } = double.NaN;
        public double MaxZM { get; set; } = double.NaN;
        public double AltitudeM { get; set; } = double.NaN;
        public long FileSizeBytes { get; set; }
        public System.TimeSpan Elapsed { get; set; }

        public string Summary
        {
            get
            {
                // Uses the current culture, so the decimal separator can vary; NaN values print as
                // NaN and a null GridSource prints empty. Example: 12 triangles, 1 group and
                // anchor 10.5,106.25 give "Tri:12 Groups:1 Anchor:10.500000,106.250000 …".
                return string.Format("Tri:{0} Groups:{1} " +
                    "Anchor:{2:F6},{3:F6} Alt:{4:F3} " +
                    "Grid:{5} Bytes:{6}",
                    TriangleCount, MaterialGroupCount,
                    AnchorLatDeg, AnchorLonDeg, AltitudeM,
                    GridSource, FileSizeBytes);
            }
        }

        public System.Collections.Generic.List<string> Messages { get; }
            = new System.Collections.Generic.List<string>();
    }
}

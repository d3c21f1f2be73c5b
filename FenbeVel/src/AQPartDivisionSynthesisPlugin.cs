/*
 * Plain data types for planning part divisions in a 2D (U, V) space. A request carries an outer
 * loop, hole loops and division settings. A plan carries a status string, the cut segments and a
 * boundary loop. None of the types contain logic.
 */
namespace FenbeVel
{
    using System;
    using System.Text.Json;

    /// <summary>
    /// Immutable value type; U and V can be set only through the constructor.
    /// </summary>
    public readonly struct AQPartPoint2
    {
        public AQPartPoint2(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }
    }

    public sealed class AQPartDivisionPlanRequest
    {
        public AQPartPoint2[] Outer { get; set; }
        public AQPartPoint2[][] Holes { get; set; }
        public bool EnableU { get; set; }
        public bool EnableV { get; set; }
        /// <summary>
        /// Distributions and the pattern are free-form strings, defaulting to "FixedSpacing" and
        /// "Grid"; nothing here checks their values.
        /// </summary>
        public string DistributionU { get; set; } = "FixedSpacing";
        public string DistributionV { get; set; } = "FixedSpacing";
        public string Pattern { get; set; } = "Grid";
        public double SpacingUmm { get; set; }
        public double SpacingVmm { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public double OffsetUmm { get; set; }
        public double OffsetVmm { get; set; }
        public double RotationDeg { get; set; }
        public double TileLengthMm { get; set; }
        public double TileHeightMm { get; set; }
        public double BondOffsetMm { get; set; }
        public double AngleDeg { get; set; }
    }

    public sealed class AQPartDivisionCut
    {
        public string Axis { get; set; }
        public bool Finite { get; set; }
        public double StartU { get; set; }
        public double StartV { get; set; }
        public double EndU { get; set; }
        public double EndV { get; set; }
    }

    public sealed class AQPartDivisionPlan
    {
        public string Status { get; set; }
        /// <summary>
        /// Cuts and Boundary start as empty arrays, so a new plan has no null collections unless
        /// they are assigned null.
        /// </summary>
        public AQPartDivisionCut[] Cuts { get; set; } = Array.Empty<AQPartDivisionCut>();
        public AQPartPoint2[] Boundary { get; set; } = Array.Empty<AQPartPoint2>();
    }
}

/*
 * Declares the plain data carriers that the WPF side fills for terrain forming. Each TerrainPeak
 * holds one peak: its crest, foot, height, falloff profile and datum. A TerrainFormRequest bundles
 * the peaks with boundary curve ids, grid spacing, output, blend, adjust and placement settings.
 * Neither type has logic, and every property is a mutable auto-property meant to be set by object
 * initializer.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace FenbeVel
{
    /// <summary>
    /// 1 đỉnh nhập từ WPF.
    /// </summary>
    public sealed class TerrainPeak
    {
        public TerrainCrestKind CrestKind { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>
        /// Defaults to null until assigned; each inner list is one polyline of UV points.
        /// </summary>
        public List<List<UV>> CrestPolylines { get; set; }

        public double TopRadiusFeet { get; set; }

        public TerrainFootKind FootKind { get; set; }

        public double SlopeWidthFeet { get; set; }

        /// <summary>
        /// Defaults to null until assigned; each inner list is one loop of UV points.
        /// </summary>
        public List<List<UV>> FootLoops { get; set; }

        public double HeightFeet { get; set; }

        public PeakFalloffProfile Profile { get; set; }

        public double DatumElevationFeet { get; set; }

        public TerrainHeightReference HeightReference { get; set; }

        public double CornerSoftFeet { get; set; }

        /// <summary>
        /// These are internal fields, not properties, so only code in the same assembly can set
        /// them; nothing in this type assigns them, so they read 0 until a caller does.
        /// </summary>
        internal double BoundMinX;
        internal double BoundMaxX;
        internal double BoundMinY;
        internal double BoundMaxY;
    }

    /// <summary>
    /// Request từ presentation layer. Không giữ UIApplication hay WPF control.
    /// </summary>
    public sealed class TerrainFormRequest
    {
        public IReadOnlyList<ElementId> BoundaryCurveIds { get; set; }

        public IReadOnlyList<TerrainPeak> Peaks { get; set; }

        public double GridSpacingFeet { get; set; }

        public TerrainOutputMode OutputMode { get; set; }

        /// <summary>
        /// This is the only property here with an initializer, so a request built without naming
        /// BlendMode blends with Max rather than the enum's zero value.
        /// </summary>
        public TerrainBlendMode BlendMode { get; set; } = TerrainBlendMode.Max;

        public TerrainHeightReference HeightReference { get; set; }

        public TerrainAdjustMode AdjustMode { get; set; }

        public ElementId ToposolidTypeId { get; set; }

        public ElementId LevelId { get; set; }

        public ElementId TargetId { get; set; }

        public bool PreviewOnly { get; set; }

        public double CornerSoftFeet { get; set; }
    }
}

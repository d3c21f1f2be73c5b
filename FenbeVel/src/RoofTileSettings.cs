/*
 * Holds the roof tile layout parameters as a mutable settings object. Every property starts at a
 * default value and can be read or replaced on its own. There is no validation and no rule linking
 * one field to another. The constant Key supplies a fixed identifier for this group of settings.
 */
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// 瓦片布局参数配置类 (Data Model)
    /// </summary>
    public class RoofTileSettings
    {
        public const string Key = "RoofTile";

        /// <summary>
        /// _side starts at zero and is reached only through SideLapMm, so the side lap defaults to
        /// 0 while the head lap and side joint have non-zero defaults.
        /// </summary>
        private double _side = 0;

        public double SideLapMm
        {
            get { return _side; }
            set { _side = value; }
        }

        /// <summary>
        /// The profile type, start row mode and reference direction are free strings, and nothing
        /// here limits them to known values, so any text is stored as given.
        /// </summary>
        public string SelectedProfileType { get; set; } = "Scale"; // 默认在顺水瓦工艺中选择“Scale”鱼鳞瓦 

        public double TileWidthMm { get; set; } = 200.0;
        public double TileLengthMm { get; set; } = 300.0;

        public double ThicknessMm { get; set; } = 8.0;
        public double CurveRiseMm { get; set; } = 20.0;

        public double YangWidthMm { get; set; } = 120.0;
        public double YangCurveRiseMm { get; set; } = 30.0;

        public double HeadLapMm { get; set; } = 65.0;
        public double SideJointMm { get; set; } = 5.0;

        /// <summary>
        /// The percent values are not clamped here, so numbers below 0 or above 100 are kept
        /// unchanged.
        /// </summary>
        public double RowOffsetPercent { get; set; } = 50.0;
        public double MinKeptTilePercent { get; set; } = 10.0;

        public double EaveOverhangMm { get; set; } = 50.0;

        public string SelectedStartRowMode { get; set; } = "Full Tile";
        public string SelectedReferenceDirection { get; set; } = "Face V";
        public bool IsSmartSync { get; set; } = true;

        public double RotationAngle { get; set; } = 0.0;
        public bool FlipNormal { get; set; } = false;
        public bool FlipRidgePoints { get; set; } = false;
        public double RidgeRotationOffset { get; set; } = 0.0;

        /// <summary>
        /// The corner values have no unit suffix and no range checks, and their defaults are stored
        /// exactly as written.
        /// </summary>
        public double CornerTipExtension { get; set; } = 1000.0;
        public double CornerTipLift { get; set; } = 550.0;
        public double CornerInnerEaveRatio { get; set; } = 27.3;
        public double CornerMidRatio { get; set; } = 50.0;
        public double CornerTipLift35 { get; set; } = 150.0;
        public double CornerTipLift7 { get; set; } = 275.0;

        public double CornerEaveInset35 { get; set; } = 0.0;
        public bool AutoLevelFromRoof { get; set; } = false;
        public double CornerOffsetFromLevel { get; set; } = 0.0;
    }
}

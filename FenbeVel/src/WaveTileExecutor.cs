/*
 * Plain data holders for roof tile layout, with no behaviour of their own. RoofTileExecuteOptions
 * gathers one run's settings: tile sizes and laps in feet, the target Face with its transform,
 * orientation, material and origin. RoofCornerPlacementOptions carries corner placement settings.
 * Both are fixed once built, since their setters are init-only. CornerInfoResult is the mutable
 * output of a corner calculation, reporting Success and a Message. Lengths are in feet, Revit's
 * internal length unit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;

namespace FenbeVel
{
    #region 执行选项
    /// <summary>
    /// Filled once through an object initializer and then only read; any property left out keeps
    /// its default.
    /// </summary>
    internal sealed class RoofTileExecuteOptions
    {
        public double TileWidthFeet { get; init; }
        public double TileLengthFeet { get; init; }
        public double HeadLapFeet { get; init; }
        public double SideLapFeet { get; init; }
        public double SideJointFeet { get; init; }
        public double EaveOverhangFeet { get; init; }
        public double ThicknessFeet { get; init; }
        /// <summary>
        /// Stored as a percent, not a fraction; 50.0 applies when no value is given.
        /// </summary>
        public double RowOffsetPercent { get; init; } = 50.0;
        public double MinKeptTilePercent { get; init; } = 10.0;
        public double CurveRiseFeet { get; init; }
        public double YangWidthFeet { get; init; }
        public double YangCurveRiseFeet { get; init; }
        /// <summary>
        /// Modes are plain strings, so readers must match this exact text; the same holds for
        /// ProfileType and ReferenceDirection.
        /// </summary>
        public string StartRowMode { get; init; } = "Full Tile";
        public string ProfileType { get; init; } = "Interlocking";
        /// <summary>
        /// null! only silences the nullable warning; the property stays null unless an initializer
        /// sets it.
        /// </summary>
        public Face Face { get; init; } = null!;
        /// <summary>
        /// The identity default leaves face coordinates unchanged when no transform is supplied.
        /// </summary>
        public Transform FaceTransform { get; init; } = Transform.Identity;
        public string StableReference { get; init; } = string.Empty;
        public double RotationRadians { get; init; }
        public bool FlipNormal { get; init; }
        public string ReferenceDirection { get; init; } = "Face V";
        /// <summary>
        /// The InvalidElementId default lets an unset material be told apart from any real element
        /// id.
        /// </summary>
        public ElementId MaterialId { get; init; } = ElementId.InvalidElementId;
        public bool IsSmartSync { get; init; }
        public bool HasCustomOrigin { get; init; }
        /// <summary>
        /// Like Face, this is null until an initializer assigns a point.
        /// </summary>
        public XYZ CustomOriginPoint { get; init; } = null!;
    }
    #endregion

    #region 瓦片转角选项
    /// <summary>
    /// 屋面瓦转角放置配置。
    /// </summary>
    public class RoofCornerPlacementOptions
    {
        /// <summary>T-aligned 端头延伸量 (英尺)。</summary>
        public double TipExtensionFeet { get; init; }

        /// <summary>阳角 T-aligned 端头 Z 轴抬升 (英尺)。</summary>
        public double TipLiftFeet { get; init; }

        /// <summary>阳角 T-aligned 端头 (35°) Z 轴抬升 (英尺)。</summary>
        public double TipLift35Feet { get; init; }

        /// <summary>阳角 T-aligned 端头 (7°) Z 轴抬升 (英尺)。</summary>
        public double TipLift7Feet { get; init; }

        /// <summary>阳角 35°端头从檐口后退量 (英尺)。</summary>
        public double EaveInset35Feet { get; init; }

        /// <summary>阳角内边端头点比例。</summary>
        public double InnerEaveRatio { get; init; } = 0.6;

        /// <summary>阳角中线点比例。</summary>
        public double MidRatio { get; init; } = 0.5;

        /// <summary>标高 ElementId。</summary>
        public ElementId LevelId { get; init; }

        /// <summary>是否根据屋面自动确定标高。</summary>
        public bool AutoLevelFromRoof { get; init; }

        /// <summary>相对标高的偏移量 (英尺)。</summary>
        public double OffsetFromLevelFeet { get; init; }
    }

    /// <summary>
    /// 转角信息计算结果
    /// </summary>
    public class CornerInfoResult
    {
        /// <summary>
        /// Public setters let a calculation fill the result step by step; Message starts empty, not
        /// null.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public double TipExtensionFeet { get; set; }
        public double TipLiftFeet { get; set; }
        public double InnerEaveRatio { get; set; }
        public double MidRatio { get; set; }
        public double TipLift35Feet { get; set; }
        public double TipLift7Feet { get; set; }
        public double EaveInset35Feet { get; set; }
        /// <summary>
        /// This has no initializer, so it stays null until assigned, unlike LevelId, which starts
        /// as InvalidElementId.
        /// </summary>
        public ElementId FamilySymbolId { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public double OffsetFromLevelFeet { get; set; }
    }
    #endregion
}

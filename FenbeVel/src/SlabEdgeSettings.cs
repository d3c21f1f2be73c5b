/*
 * Plain data holders for slab edge profile placement: SlabEdgeSettings carries the chosen mode,
 * element references by UniqueId and placement offsets, SlabEdgeTypeOption wraps one selectable
 * element, and SlabEdgeResult collects counts and messages from a run and formats them into one
 * summary line. None holds logic beyond defaults and string formatting.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// SlabEdge 프로필 배치 설정.
    /// </summary>
    public class SlabEdgeSettings
    {
        public const string Key = "SlabEdge";

        /// <summary>선택한 로드된 프로필 패밀리 UniqueId.</summary>
        public string SelectedLoadedProfileUniqueId { get; set; }

        /// <summary>
        /// Mode and anchor are free strings with defaults, so nothing here checks their values;
        /// code reading them has to cope with unexpected text.
        /// </summary>
        public string SelectedMode { get; set; } = "UseLoadedProfile";
        /// <summary>
        /// Elements are referenced by UniqueId string, and these stay null until assigned.
        /// </summary>
        public string SelectedRailingTypeUniqueId { get; set; }
        public string SelectedLevelUniqueId { get; set; }

        /// <summary>레벨 기준 Z 오프셋(mm).</summary>
        public double LevelOffsetMm { get; set; }

        /// <summary>프로필 회전 각도(라디안).</summary>
        public double ProfileRotationAngle { get; set; }

        /// <summary>프로필 수평 오프셋(mm).</summary>
        public double ProfileHorizontalOffsetMm { get; set; }

        /// <summary>프로필 수직 오프셋(mm).</summary>
        public double ProfileVerticalOffsetMm { get; set; }

        /// <summary>프로필 앵커 포인트.</summary>
        public string SelectedProfileAnchor { get; set; } = "BottomLeft";

        public int ArcApproxSegmentCount { get; set; } = 16;
    }

    public sealed class SlabEdgeTypeOption
    {
        /// <summary>
        /// Init-only properties fix an option once it is built, and the ToString override makes any
        /// string conversion of the option show its Name.
        /// </summary>
        public string Name { get; init; }
        public ElementId Id { get; init; }
        public string UniqueId { get; init; }
        public override string ToString() => Name;
    }

    /// <summary>SlabEdge 배치 결과.</summary>
    public class SlabEdgeResult
    {
        public bool Success { get; set; }
        public string ModeName { get; set; } = string.Empty;
        public int FloorCount { get; set; }
        public int SuccessFloorCount { get; set; }
        public int FailedFloorCount { get; set; }
        public int PerimeterLoopCount { get; set; }
        public int SegmentCount { get; set; }
        public int CreatedSlabEdgeCount { get; set; }
        public int CreatedRailingCount { get; set; }
        public int CreatedDirectShapeCount { get; set; }
        public int PreparedRailingPathCount { get; set; }
        public double TotalPerimeterFeet { get; set; }
        /// <summary>
        /// Messages is get-only and created with the object, so it is never null and callers append
        /// to it rather than replace it.
        /// </summary>
        public List<string> Messages { get; } = new();
        public int ErrorCount { get; set; }
        public TimeSpan Elapsed { get; set; }

        /// <summary>
        /// TotalPerimeterFeet, PerimeterLoopCount, Messages and Elapsed are not part of this line.
        /// </summary>
        public string Summary =>
            $"Mode:{ModeName} Floors:{FloorCount} Success:{SuccessFloorCount} Failed:{FailedFloorCount} " +
            $"Segments:{SegmentCount} SlabEdges:{CreatedSlabEdgeCount} Railings:{CreatedRailingCount} " +
            $"Railings(prepared):{PreparedRailingPathCount} DirectShapes:{CreatedDirectShapeCount} Errors:{ErrorCount}";
    }
}

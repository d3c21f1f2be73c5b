using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>
    /// Kết quả của lệnh tạo cấu kiện tự động: thống kê đồ thị lưới, số cấu kiện đã tạo và cảnh báo.
    /// </summary>
    public class AutoStructureResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public int GridCount { get; set; }
        public int SkippedGrids { get; set; }
        public int NodeCount { get; set; }
        public int EdgeCount { get; set; }
        public int BeamEdgeCount { get; set; }
        public int FaceCount { get; set; }
        /// <summary>
        /// Copied from the graph builder; these are edges that do not bound any face.
        /// </summary>
        public int DanglingEdges { get; set; }
        public int LevelCount { get; set; }

        /// <summary>
        /// In preview these hold estimated counts, not created elements.
        /// </summary>
        public int ColumnsCreated { get; set; }
        public int BeamsCreated { get; set; }
        public int SlabsCreated { get; set; }
        public int FoundationsCreated { get; set; }
        public int FailedCount { get; set; }
        /// <summary>
        /// Failures are not included; they are counted only in FailedCount.
        /// </summary>
        public int TotalCreated => ColumnsCreated + BeamsCreated + SlabsCreated + FoundationsCreated;

        /// <summary>
        /// Only real creations add ids; a preview leaves this empty.
        /// </summary>
        public List<long> CreatedIdValues { get; set; } = new List<long>();

        public List<string> Warnings { get; set; } = new List<string>();
    }
}

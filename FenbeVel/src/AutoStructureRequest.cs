/*
 * Carries every option that AutoStructureEngine.Execute reads. These are the categories to create,
 * millimetre offsets, preview mode, and grid, level and family type ids stored as raw long values.
 */
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>
    /// Tham số đầu vào cho lệnh tạo cấu kiện tự động.
    /// </summary>
    public class AutoStructureRequest
    {
        public bool CreateColumns { get; set; }
        public bool CreateBeams { get; set; }
        public bool IncludeGridEndBeams { get; set; }
        public bool CreateSlabs { get; set; }
        public bool CreateFoundations { get; set; }
        public bool RotateToGridDirection { get; set; }
        public AutoStructureColumnSpan ColumnSpan { get; set; }

        public double BeamOffsetMm { get; set; }
        public double BeamStartOffsetMm { get; set; }
        public double BeamEndOffsetMm { get; set; }
        public double FoundationOffsetMm { get; set; }
        public double ColumnBaseOffsetMm { get; set; }

        public bool PreviewOnly { get; set; }

        /// <summary>
        /// An empty grid list makes the engine use every grid in the document, while an empty level
        /// list stops it with a message.
        /// </summary>
        public List<long> GridIdValues { get; set; } = new List<long>();
        public List<long> LevelIdValues { get; set; } = new List<long>();

        /// <summary>
        /// -1 means no type has been chosen. For a requested category it fails to resolve to an
        /// element, so the engine reports a missing type.
        /// </summary>
        public long ColumnTypeIdValue { get; set; } = -1;
        public long BeamTypeIdValue { get; set; } = -1;
        public long SlabTypeIdValue { get; set; } = -1;
        public long FoundationTypeIdValue { get; set; } = -1;
    }
}

/*
 * Holds the user's viewport-sync choices as plain settable properties, with Key as a fixed name
 * for the group. Every option is off by default except SyncRotation and SameSheetAlignX, and
 * MatchMethod starts as "Detail Number". The SameSheet-prefixed flags cover alignment, crop,
 * annotation, grid, level and scale for same-sheet sync.
 */
namespace FenbeVel;

    public class ViewportSyncSettings
    {
        public const string Key = "ViewportSync";

        public bool SyncCropBox { get; set; }

        public bool SyncAnnotationCrop { get; set; }

        public bool SyncScopeBox { get; set; }

        public bool SyncGridExtents { get; set; }

        public bool SyncLevelExtents { get; set; }

        public bool SyncScale { get; set; }

        public bool SyncViewportTitle { get; set; }

        public bool SyncTemplate { get; set; }

        public bool SyncSectionMarkers { get; set; }

        public bool SyncRotation { get; set; } = true;

        public string MatchMethod { get; set; } = "Detail Number";

        public bool SameSheetAlignX { get; set; } = true;

        public bool SameSheetAlignY { get; set; }

        public bool SameSheetSyncCrop { get; set; }

        public bool SameSheetSyncAnnotation { get; set; }

        public bool SameSheetSyncGrid { get; set; }

        public bool SameSheetSyncLevel { get; set; }

        public bool SameSheetSyncScale { get; set; }
    }

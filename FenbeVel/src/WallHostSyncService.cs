/*
 * Holds the data behind a wall-to-opening sync preview and the counts from applying it. Each
 * WallHostSyncRow describes one wall: its parameter value, the door and window types it hosts, and
 * a list of HostedSyncDetail entries, one per hosted element. WallHostSyncPreviewResult gathers
 * these rows with per-status totals, and WallHostSyncExecutionResult records what was updated,
 * skipped or failed. Only the status fields and the expand flag on a row raise change
 * notifications, so a bound view picks up later status edits without rebuilding the row.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    /// <summary>
    /// One hosted door or window under a wall row, with its current and target parameter values and
    /// the status for that single element.
    /// </summary>
    public sealed class HostedSyncDetail : IStatusBucket
    {
        /// <summary>
        /// Computed by AQStatusHelper from StatusBucket each time it is read, so changing the
        /// bucket also changes the glyph.
        /// </summary>
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);
        public string StatusDetail => string.Empty;
        public ElementId Id { get; init; } = ElementId.InvalidElementId;
        public string Category { get; set; } = string.Empty;
        public string Mark { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string CurrentValue { get; set; } = string.Empty;
        public string TargetValue { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        /// <summary>
        /// A new detail starts in the "Warning" bucket until a caller assigns another status.
        /// </summary>
        public string StatusBucket { get; set; } = "Warning";
    }

    /// <summary>
    /// One wall in the preview; it carries counts and type names for its hosted doors and windows.
    /// </summary>
    public sealed class WallHostSyncRow : System.ComponentModel.INotifyPropertyChanged, IStatusBucket
    {
        private string _statusText = string.Empty;
        private string _statusGlyph = "•";
        private string _statusBucket = "All";
        private string _statusDetail = string.Empty;
        private bool _isDetailsExpanded;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged under the calling property's name, but only
        /// when the value differs by Equals, so assigning the same status twice sends no event.
        /// </summary>
        private void Notify<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public ElementId WallId { get; init; } = ElementId.InvalidElementId;
        public string WallMark { get; set; } = string.Empty;
        public string WallTypeName { get; set; } = string.Empty;
        public string WallActualValue { get; set; } = string.Empty;
        public string DoorTypeNames { get; set; } = string.Empty;
        public string WindowTypeNames { get; set; } = string.Empty;
        public int DoorCount { get; set; }
        public int WindowCount { get; set; }
        /// <summary>
        /// "-" is the default until a caller fills in a scope for the door parameter.
        /// </summary>
        public string DoorParameterScope { get; set; } = "-";
        public string WindowParameterScope { get; set; } = "-";
        public bool HasTypeTarget { get; set; }
        public bool IsRuleMatched { get; set; }
        public string StatusText
        {
            get => _statusText;
            set => Notify(ref _statusText, value);
        }
        public string StatusGlyph
        {
            get => _statusGlyph;
            set => Notify(ref _statusGlyph, value);
        }
        public string StatusBucket
        {
            get => _statusBucket;
            set => Notify(ref _statusBucket, value);
        }
        public string StatusDetail
        {
            get => _statusDetail;
            set => Notify(ref _statusDetail, value);
        }
        public bool IsDetailsExpanded
        {
            get => _isDetailsExpanded;
            set => Notify(ref _isDetailsExpanded, value);
        }
        /// <summary>
        /// Get-only, so callers add detail entries to this existing list instead of replacing it.
        /// </summary>
        public List<HostedSyncDetail> Details { get; } = new List<HostedSyncDetail>();
    }

    public sealed class WallHostSyncPreviewResult
    {
        public int TotalWalls { get; set; }
        public int MatchedWalls { get; set; }
        public int ReadyRows { get; set; }
        public int WarningRows { get; set; }
        public int ErrorRows { get; set; }
        public bool HasTypeTarget { get; set; }
        public int HostedDoorCount { get; set; }
        public int HostedWindowCount { get; set; }

        /// <summary>
        /// For example, 12 walls with 5 matched, 3 ready, 1 warning and 1 error gives "Walls: 12 |
        /// Matched: 5 | Ready: 3 | Warning: 1 | Error: 1".
        /// </summary>
        public string Summary => $"Walls: {TotalWalls} | Matched: {MatchedWalls} | Ready: {ReadyRows} | Warning: {WarningRows} | Error: {ErrorRows}";
        public List<WallHostSyncRow> Rows { get; } = new List<WallHostSyncRow>();
    }

    public sealed class WallHostSyncExecutionResult
    {
        public int UpdatedDoors { get; set; }
        public int UpdatedWindows { get; set; }
        public int SkippedDoors { get; set; }
        public int SkippedWindows { get; set; }
        public int ErrorCount { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Reads ErrorCount rather than the number of entries in Errors; the two are set
        /// separately.
        /// </summary>
        public string Summary => $"Doors: {UpdatedDoors} updated, {SkippedDoors} skipped | Windows: {UpdatedWindows} updated, {SkippedWindows} skipped | Errors: {ErrorCount}";
    }
}

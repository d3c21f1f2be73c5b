/*
 * Adds wall-specific filtering and row-detail expansion to the AQFilterGridBase grid. Two filter
 * properties ask the base for a refresh whenever they change. ExtraFilter accepts or rejects one
 * item using the door and window counts, the base SearchText, and TypeNameFilter. Expansion is
 * stored in a bool IsDetailsExpanded property on each row's item, found by reflection. Click
 * handling flips that flag, and row loading copies it back into DetailsVisibility.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FenbeVel.WPF.BeldaTra
{
    public partial class AQWallHostSyncGrid : AQFilterGridBase
    {
        /// <summary>
        /// Both filter properties call ScheduleRefresh on every change, so editing either one
        /// re-evaluates the rows.
        /// </summary>
        public static readonly DependencyProperty TypeNameFilterProperty =
            DependencyProperty.Register(nameof(TypeNameFilter), typeof(string), typeof(AQWallHostSyncGrid),
                new PropertyMetadata(string.Empty, (d, _) => ((AQWallHostSyncGrid)d).ScheduleRefresh()));

        public static readonly DependencyProperty HideEmptyWallsProperty =
            DependencyProperty.Register(nameof(HideEmptyWalls), typeof(bool), typeof(AQWallHostSyncGrid),
                new PropertyMetadata(false, (d, _) => ((AQWallHostSyncGrid)d).ScheduleRefresh()));

        public string TypeNameFilter
        {
            get => (string)GetValue(TypeNameFilterProperty);
            set => SetValue(TypeNameFilterProperty, value);
        }

        public bool HideEmptyWalls
        {
            get => (bool)GetValue(HideEmptyWallsProperty);
            set => SetValue(HideEmptyWallsProperty, value);
        }

        public AQWallHostSyncGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Walks up from the clicked element to its DataGridRow, flips the item's IsDetailsExpanded
        /// flag, and shows or hides the details at once. If the item has no such property, nothing
        /// toggles, but the click is still marked handled.
        /// </summary>
        private void OnRowExpanderClick(object sender, RoutedEventArgs e)
        {
            var row = FindVisualParent<DataGridRow>(sender as DependencyObject);
            if (row?.DataContext != null)
            {
                var prop = row.DataContext.GetType().GetProperty("IsDetailsExpanded");
                if (prop != null)
                {
                    var currentVal = (bool)(prop.GetValue(row.DataContext) ?? false);
                    var newVal = !currentVal;
                    prop.SetValue(row.DataContext, newVal);
                    row.DetailsVisibility = newVal ? Visibility.Visible : Visibility.Collapsed;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Deferred to Loaded priority so it runs after the row has been prepared. It then sets
        /// DetailsVisibility from the item's stored flag, so an expansion chosen earlier shows
        /// again when the row is regenerated.
        /// </summary>
        private void OnDataGridLoadingRow(object? sender, DataGridRowEventArgs e)
        {
            var row = e.Row;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (row?.DataContext == null) return;
                var prop = row.DataContext.GetType().GetProperty("IsDetailsExpanded");
                if (prop != null)
                {
                    var isExpanded = (bool)(prop.GetValue(row.DataContext) ?? false);
                    row.DetailsVisibility = isExpanded ? Visibility.Visible : Visibility.Collapsed;
                }
            }));
        }

        /// <summary>
        /// The three checks run in order, and an item must pass all that apply. Each check is
        /// skipped when its setting is off or blank.
        /// </summary>
        protected override bool ExtraFilter(object item)
        {
            if (HideEmptyWalls)
            {
                // A failed parse leaves 0, so a missing or non-numeric count counts as none.
                // Example: DoorCount "0" and WindowCount "" together hide the wall.
                int.TryParse(GetString(item, "DoorCount"), out int doors);
                int.TryParse(GetString(item, "WindowCount"), out int windows);
                if (doors == 0 && windows == 0) return false;
            }

            // Matches a trimmed, case-insensitive substring against five wall fields joined with "
            // | ".
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var query = SearchText.Trim();
                var searchable = string.Join(" | ",
                    GetString(item, "WallMark"),
                    GetString(item, "WallTypeName"),
                    GetString(item, "WallActualValue"),
                    GetString(item, "StatusText"),
                    GetString(item, "StatusDetail"));
                if (searchable.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }

            if (!string.IsNullOrWhiteSpace(TypeNameFilter))
            {
                var query = TypeNameFilter.Trim();
                var doors = AQFilterGridBase.GetString(item, "DoorCount");
                var windows = AQFilterGridBase.GetString(item, "WindowCount");
                // Here && binds tighter than ||, so the test passes when either count parses above
                // zero. Walls with no doors and no windows skip this check and always pass it.
                if (int.TryParse(doors, out int d) && d > 0 || int.TryParse(windows, out int w) && w > 0)
                {
                    var hosted = string.Join(" | ", AQFilterGridBase.GetString(item, "DoorTypeNames"),
                        AQFilterGridBase.GetString(item, "WindowTypeNames"));
                    // When there is no Details collection, only the door and window type-name
                    // strings are searched. Otherwise each detail's mark, type name, current value
                    // and status text are appended to them.
                    var details = AQFilterGridBase.GetEnumerable(item, "Details");
                    if (details != null)
                    {
                        var parts = new List<string>();
                        foreach (var detail in details)
                        {
                            parts.Add(AQFilterGridBase.GetString(detail, "Mark"));
                            parts.Add(AQFilterGridBase.GetString(detail, "TypeName"));
                            parts.Add(AQFilterGridBase.GetString(detail, "CurrentValue"));
                            parts.Add(AQFilterGridBase.GetString(detail, "StatusText"));
                        }
                        hosted += " | " + string.Join(" | ", parts);
                    }
                    if (hosted.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) return false;
                }
            }

            return true;
        }
    }
}

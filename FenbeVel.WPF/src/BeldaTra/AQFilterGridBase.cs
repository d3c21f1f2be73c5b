/*
 * Filters and summarises the rows of a bound collection for a grid-style control built on this
 * base. A new ItemsSource rebuilds the collection's default view, installs FilterItemInternal as
 * its filter and subscribes to collection changes when the source supports them. Filter inputs,
 * label changes and collection changes all pass through one 180 ms debounce timer. When that timer
 * fires, the view is refreshed, the status counts and footer text are recomputed, and the named
 * chip toggle buttons are checked to match SelectedStatus. The reflection property cache is static
 * and shared by every instance and subclass.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenbeVel.WPF.BeldaTra
{
    /// <summary>
    /// Base UserControl providing filter panel infrastructure:
    /// - Count-aware status summary labels (auto-populated from ItemsSource)
    /// - Reflection property caching for ItemsSource fields
    /// - Refresh debounce timer
    /// - SelectedStatus filter wired into FilterItemInternal
    /// </summary>
    public abstract class AQFilterGridBase : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(AQFilterGridBase),
                new PropertyMetadata(null, OnItemsSourceChangedCB));

        /// <summary>
        /// Changing the search text only schedules a refresh; the base filter ignores it, so a
        /// subclass must apply it in ExtraFilter.
        /// </summary>
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register(nameof(SearchText), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata(string.Empty, OnFilterChangedCB));

        /// <summary>
        /// "All" disables status filtering; any other value is matched against each item's
        /// StatusBucket.
        /// </summary>
        public static readonly DependencyProperty SelectedStatusProperty =
            DependencyProperty.Register(nameof(SelectedStatus), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("All", OnFilterChangedCB));

        public static readonly DependencyProperty FilteredItemsProperty =
            DependencyProperty.Register(nameof(FilteredItems), typeof(ICollectionView), typeof(AQFilterGridBase));

        public static readonly DependencyProperty FilteredCountProperty =
            DependencyProperty.Register(nameof(FilteredCount), typeof(int), typeof(AQFilterGridBase),
                new PropertyMetadata(0));

        public static readonly DependencyProperty TotalCountProperty =
            DependencyProperty.Register(nameof(TotalCount), typeof(int), typeof(AQFilterGridBase),
                new PropertyMetadata(0));

        public static readonly DependencyProperty ReadyCountProperty =
            DependencyProperty.Register(nameof(ReadyCount), typeof(int), typeof(AQFilterGridBase),
                new PropertyMetadata(0));

        public static readonly DependencyProperty WarningCountProperty =
            DependencyProperty.Register(nameof(WarningCount), typeof(int), typeof(AQFilterGridBase),
                new PropertyMetadata(0));

        public static readonly DependencyProperty ErrorCountProperty =
            DependencyProperty.Register(nameof(ErrorCount), typeof(int), typeof(AQFilterGridBase),
                new PropertyMetadata(0));

        public static readonly DependencyProperty FooterTextProperty =
            DependencyProperty.Register(nameof(FooterText), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("0 / 0 row(s)"));

        // ── Read-only computed labels ──
        private static readonly DependencyPropertyKey AllTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(AllText), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("All"));
        /// <summary>
        /// These label properties can only be set through their private keys, so only this class
        /// writes them, in RebuildView and UpdateSummary.
        /// </summary>
        public static readonly DependencyProperty AllTextProperty = AllTextPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey ReadyTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(ReadyText), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("Ready"));
        public static readonly DependencyProperty ReadyTextProperty = ReadyTextPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey WarningTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(WarningText), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("Warning"));
        public static readonly DependencyProperty WarningTextProperty = WarningTextPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey ErrorTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(ErrorText), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("Error"));
        public static readonly DependencyProperty ErrorTextProperty = ErrorTextPropertyKey.DependencyProperty;

        public static readonly DependencyProperty ShowElementCommandProperty =
            DependencyProperty.Register(nameof(ShowElementCommand), typeof(ICommand), typeof(AQFilterGridBase));

        // ── Configurable labels ──
        public static readonly DependencyProperty ReadyLabelProperty =
            DependencyProperty.Register(nameof(ReadyLabel), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("✓ Ready", (d, _) => ((AQFilterGridBase)d).ScheduleRefresh()));

        public static readonly DependencyProperty WarningLabelProperty =
            DependencyProperty.Register(nameof(WarningLabel), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("⚠ Warning", (d, _) => ((AQFilterGridBase)d).ScheduleRefresh()));

        public static readonly DependencyProperty ErrorLabelProperty =
            DependencyProperty.Register(nameof(ErrorLabel), typeof(string), typeof(AQFilterGridBase),
                new PropertyMetadata("✗ Error", (d, _) => ((AQFilterGridBase)d).ScheduleRefresh()));

        /// <summary>
        /// Remembers which collection the handler is attached to, so it can be detached from
        /// exactly that object later.
        /// </summary>
        private INotifyCollectionChanged _observableItems;
        /// <summary>
        /// Set while SyncChipStates writes IsChecked, so OnStatusChipClick ignores any events
        /// caused by that write.
        /// </summary>
        private bool _updatingChips;
        private DispatcherTimer _filterDebounce;
        /// <summary>
        /// Keyed by runtime type and property name; a missing property is cached as null, so the
        /// failed lookup is not repeated.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> _propCache = new();

        protected AQFilterGridBase()
        {
            Loaded += (object? _, RoutedEventArgs _) =>
            {
                if (ItemsSource != null)
                    RebuildView();
            };

            // Stops any pending refresh and detaches from the collection. Loading the control
            // again rebuilds the view and resubscribes, and ScheduleRefresh recreates the timer on
            // its next call.
            Unloaded += (object? _, RoutedEventArgs _) =>
            {
                if (_filterDebounce != null)
                {
                    _filterDebounce.Stop();
                    _filterDebounce = null;
                }

                if (_observableItems != null)
                {
                    _observableItems.CollectionChanged -= OnItemsCollectionChanged;
                    _observableItems = null;
                }
            };
        }

        // ── Public properties ──

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string SearchText
        {
            get => (string)GetValue(SearchTextProperty);
            set => SetValue(SearchTextProperty, value);
        }

        public string SelectedStatus
        {
            get => (string)GetValue(SelectedStatusProperty);
            set => SetValue(SelectedStatusProperty, value);
        }

        public ICollectionView FilteredItems
        {
            get => (ICollectionView)GetValue(FilteredItemsProperty);
            protected set => SetValue(FilteredItemsProperty, value);
        }

        public int FilteredCount
        {
            get => (int)GetValue(FilteredCountProperty);
            protected set => SetValue(FilteredCountProperty, value);
        }

        public int TotalCount
        {
            get => (int)GetValue(TotalCountProperty);
            protected set => SetValue(TotalCountProperty, value);
        }

        public int ReadyCount
        {
            get => (int)GetValue(ReadyCountProperty);
            protected set => SetValue(ReadyCountProperty, value);
        }

        public int WarningCount
        {
            get => (int)GetValue(WarningCountProperty);
            protected set => SetValue(WarningCountProperty, value);
        }

        public int ErrorCount
        {
            get => (int)GetValue(ErrorCountProperty);
            protected set => SetValue(ErrorCountProperty, value);
        }

        public string FooterText
        {
            get => (string)GetValue(FooterTextProperty);
            protected set => SetValue(FooterTextProperty, value);
        }

        public string AllText => (string)GetValue(AllTextProperty);
        public string ReadyText => (string)GetValue(ReadyTextProperty);
        public string WarningText => (string)GetValue(WarningTextProperty);
        public string ErrorText => (string)GetValue(ErrorTextProperty);

        public ICommand ShowElementCommand
        {
            get => (ICommand)GetValue(ShowElementCommandProperty);
            set => SetValue(ShowElementCommandProperty, value);
        }

        public string ReadyLabel
        {
            get => (string)GetValue(ReadyLabelProperty);
            set => SetValue(ReadyLabelProperty, value);
        }

        public string WarningLabel
        {
            get => (string)GetValue(WarningLabelProperty);
            set => SetValue(WarningLabelProperty, value);
        }

        public string ErrorLabel
        {
            get => (string)GetValue(ErrorLabelProperty);
            set => SetValue(ErrorLabelProperty, value);
        }

        // ── PropertyChangedCallback statics ──

        private static void OnItemsSourceChangedCB(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => (d as AQFilterGridBase)?.RebuildView();

        private static void OnFilterChangedCB(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => (d as AQFilterGridBase)?.ScheduleRefresh();

        // ── Event handlers ──

        protected void OnStatusChipClick(object sender, RoutedEventArgs e)
        {
            // Clicking the chip that is already selected returns to "All". For example, if
            // SelectedStatus is "Warning", a click on the Warning chip sets "All", while a click
            // on the All chip leaves it at "All".
            if (_updatingChips) return;

            if (sender is ToggleButton btn && btn.Tag is string status)
                SelectedStatus = SelectedStatus == status && status != "All" ? "All" : status;
        }

        protected void OnFilterChanged(object sender, RoutedEventArgs e) => ScheduleRefresh();

        // ── View management ──

        protected void RebuildView()
        {
            // The handler is detached from the previous source before attaching to the new one, so
            // a collection never carries a duplicate handler.
            if (_observableItems != null)
                _observableItems.CollectionChanged -= OnItemsCollectionChanged;

            _observableItems = ItemsSource as INotifyCollectionChanged;
            if (_observableItems != null)
                _observableItems.CollectionChanged += OnItemsCollectionChanged;

            // With no source, every count and label is reset at once instead of waiting for the
            // debounced refresh.
            if (ItemsSource == null)
            {
                FilteredItems = null;
                TotalCount = FilteredCount = ReadyCount = WarningCount = ErrorCount = 0;
                FooterText = "0 / 0 row(s)";
                SetValue(AllTextPropertyKey, "All");
                SetValue(ReadyTextPropertyKey, "Ready");
                SetValue(WarningTextPropertyKey, "Warning");
                SetValue(ErrorTextPropertyKey, "Error");
                return;
            }

            // WPF shares the default view of a collection, so this filter also applies to other
            // bindings that use the default view of the same collection.
            FilteredItems = CollectionViewSource.GetDefaultView(ItemsSource);
            if (FilteredItems != null)
                FilteredItems.Filter = FilterItemInternal;

            ScheduleRefresh();
        }

        private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ScheduleRefresh();
        }

        /// <summary>
        /// Each call restarts the countdown, so a burst of changes within 180 ms produces a single
        /// RefreshView. The timer runs at Background priority on the UI dispatcher.
        /// </summary>
        protected void ScheduleRefresh()
        {
            if (_filterDebounce == null)
            {
                _filterDebounce = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                _filterDebounce.Tick += (s, _) =>
                {
                    // The timer is stopped first so that each tick refreshes once and does not
                    // repeat every 180 ms.
                    _filterDebounce.Stop();
                    RefreshView();
                };
            }

            _filterDebounce.Stop();
            _filterDebounce.Start();
        }

        /// <summary>
        /// The order matters. The view is refreshed first, then the counts are recomputed, and then
        /// the chips are synced to the current SelectedStatus.
        /// </summary>
        private void RefreshView()
        {
            FilteredItems?.Refresh();
            UpdateSummary();
            SyncChipStates();
        }

        // ── Filtering ──

        private bool FilterItemInternal(object item)
        {
            if (item == null) return false;

            // Both comparisons ignore case, so SelectedStatus "warning" matches an item whose
            // StatusBucket is "Warning". A blank SelectedStatus disables status filtering, just as
            // "All" does.
            if (!string.IsNullOrWhiteSpace(SelectedStatus) &&
                !string.Equals(SelectedStatus, "All", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(GetString(item, "StatusBucket"), SelectedStatus, StringComparison.OrdinalIgnoreCase))
                return false;

            // Extension point where a subclass can add its own conditions after the status check
            // passes; the base version accepts every item.
            return ExtraFilter(item);
        }

        protected virtual bool ExtraFilter(object item) => true;

        // ── Summary ──

        private void UpdateSummary()
        {
            // Counts cover the whole ItemsSource, not just the filtered view. Bucket names are
            // compared exactly and case-sensitively here, so any other value counts only toward
            // the total.
            int total = 0, filtered = 0, ready = 0, warn = 0, err = 0;
            if (ItemsSource != null)
            {
                foreach (var item in ItemsSource)
                {
                    total++;
                    // Try IStatusBucket first (direct, zero reflection)
                    string s = ReadBucket(item);
                    if (s == "Ready") ready++;
                    else if (s == "Warning") warn++;
                    else if (s == "Error") err++;
                    // This counts the items that pass the current filter. For example, 5 items
                    // with 2 "Ready" and SelectedStatus "Ready" give "2 / 5 row(s)", "All (5)" and
                    // "✓ Ready (2)".
                    if (FilterItemInternal(item)) filtered++;
                }
            }

            TotalCount = total;
            FilteredCount = filtered;
            ReadyCount = ready;
            WarningCount = warn;
            ErrorCount = err;
            SetValue(AllTextPropertyKey, $"All ({total})");
            SetValue(ReadyTextPropertyKey, $"{ReadyLabel} ({ready})");
            SetValue(WarningTextPropertyKey, $"{WarningLabel} ({warn})");
            SetValue(ErrorTextPropertyKey, $"{ErrorLabel} ({err})");
            FooterText = $"{filtered} / {total} row(s)";
        }

        private void SyncChipStates()
        {
            // FindName needs the control's content to be in place, so the sync is skipped until
            // the control is loaded.
            if (!IsLoaded) return;

            _updatingChips = true;
            try
            {
                // These are exact, case-sensitive comparisons, so a SelectedStatus such as "ready"
                // filters rows but leaves every chip unchecked.
                SetChip("ChipAll", SelectedStatus == "All");
                SetChip("ChipReady", SelectedStatus == "Ready");
                SetChip("ChipWarning", SelectedStatus == "Warning");
                SetChip("ChipError", SelectedStatus == "Error");
            }
            finally
            {
                _updatingChips = false;
            }
        }

        private void SetChip(string name, bool isChecked)
        {
            // A chip name that is missing, or that belongs to something other than a ToggleButton,
            // is skipped without error.
            if (FindName(name) is ToggleButton btn)
                btn.IsChecked = isChecked;
        }

        // ── Static helpers ──

        /// <summary>Reads StatusBucket via IStatusBucket if implemented, otherwise falls back to reflection.</summary>
        private static string ReadBucket(object item)
        {
            // The interface path avoids reflection, and a null bucket becomes an empty string, so
            // the string comparisons in UpdateSummary stay valid.
            if (item is IStatusBucket sb)
                return sb.StatusBucket ?? string.Empty;
            return GetString(item, "StatusBucket");
        }

        /// <summary>Reflection property reader with type cache — avoids repeated lookups per item per filter pass.</summary>
        protected static string GetString(object item, string propertyName)
        {
            if (item == null) return string.Empty;
            var key = (item.GetType(), propertyName);
            if (!_propCache.TryGetValue(key, out var prop))
                _propCache[key] = prop = item.GetType().GetProperty(propertyName);
            // Returns an empty string for a null item, a missing property or a null value, so
            // callers can compare the result without null checks.
            return prop?.GetValue(item)?.ToString() ?? string.Empty;
        }

        /// <summary>Reflection property enumerable reader with type cache.</summary>
        protected static IEnumerable GetEnumerable(object item, string propertyName)
        {
            if (item == null) return null;
            var key = (item.GetType(), propertyName);
            // Shares the cache with GetString. The result is null when the item is null, the
            // property is missing, or the value is not an IEnumerable.
            if (!_propCache.TryGetValue(key, out var prop))
                _propCache[key] = prop = item.GetType().GetProperty(propertyName);
            return prop?.GetValue(item) as IEnumerable;
        }

        protected static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            // Walks up the visual tree from the child's parent and returns the nearest ancestor of
            // type T, or null once it passes the root; the child itself is never returned.
            return parent as T ?? FindVisualParent<T>(parent);
        }
    }
}

/*
 * Counts the items in ItemsSource by their StatusBucket value, writes the totals into TotalCount
 * and four read-only chip captions, and keeps four toggle chips checked in step with
 * SelectedStatus. Assigning ItemsSource moves a CollectionChanged subscription onto the new
 * collection and rescans it. Loaded re-attaches that subscription and Unloaded drops it. A chip
 * click writes SelectedStatus, and both the click and the property callback then call
 * SyncChipStates. Bucket names are read through the interface when an item implements it,
 * otherwise by reflection cached per type.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FenbeVel.WPF.BeldaTra
{
    public partial class AQStatusFilterBar : UserControl
    {
        /// <summary>
        /// Every assignment goes through OnItemsSourceChanged, which keeps exactly one live
        /// subscription and recounts.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(AQStatusFilterBar),
                new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Two-way by default, so a chip click that writes SelectedStatus flows back to a bound
        /// view model without Mode=TwoWay in the binding.
        /// </summary>
        public static readonly DependencyProperty SelectedStatusProperty =
            DependencyProperty.Register(nameof(SelectedStatus), typeof(string), typeof(AQStatusFilterBar),
                new FrameworkPropertyMetadata("All",
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedStatusChanged));

        public static readonly DependencyProperty FilteredCountProperty =
            DependencyProperty.Register(nameof(FilteredCount), typeof(int), typeof(AQStatusFilterBar),
                new PropertyMetadata(0));

        public static readonly DependencyProperty TotalCountProperty =
            DependencyProperty.Register(nameof(TotalCount), typeof(int), typeof(AQStatusFilterBar),
                new PropertyMetadata(0));

        public static readonly DependencyProperty ShowHideEmptyToggleProperty =
            DependencyProperty.Register(nameof(ShowHideEmptyToggle), typeof(bool), typeof(AQStatusFilterBar),
                new PropertyMetadata(false));

        /// <summary>
        /// Also two-way by default. Nothing in this class reads or writes it, so it only carries
        /// the value between the markup and a binding.
        /// </summary>
        public static readonly DependencyProperty HideEmptyProperty =
            DependencyProperty.Register(nameof(HideEmpty), typeof(bool), typeof(AQStatusFilterBar),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// The key stays private so only this class can change the caption (via SetValue with the
        /// key). The public property lets markup bind to it read-only.
        /// </summary>
        private static readonly DependencyPropertyKey AllChipTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(AllChipText), typeof(string), typeof(AQStatusFilterBar),
                new PropertyMetadata("All"));
        public static readonly DependencyProperty AllChipTextProperty = AllChipTextPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey ReadyChipTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(ReadyChipText), typeof(string), typeof(AQStatusFilterBar),
                new PropertyMetadata("Ready"));
        public static readonly DependencyProperty ReadyChipTextProperty = ReadyChipTextPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey WarningChipTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(WarningChipText), typeof(string), typeof(AQStatusFilterBar),
                new PropertyMetadata("Warning"));
        public static readonly DependencyProperty WarningChipTextProperty = WarningChipTextPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey ErrorChipTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(ErrorChipText), typeof(string), typeof(AQStatusFilterBar),
                new PropertyMetadata("Error"));
        public static readonly DependencyProperty ErrorChipTextProperty = ErrorChipTextPropertyKey.DependencyProperty;

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string SelectedStatus
        {
            get => (string)GetValue(SelectedStatusProperty);
            set => SetValue(SelectedStatusProperty, value);
        }

        public int FilteredCount
        {
            get => (int)GetValue(FilteredCountProperty);
            set => SetValue(FilteredCountProperty, value);
        }

        public int TotalCount
        {
            get => (int)GetValue(TotalCountProperty);
            set => SetValue(TotalCountProperty, value);
        }

        public bool ShowHideEmptyToggle
        {
            get => (bool)GetValue(ShowHideEmptyToggleProperty);
            set => SetValue(ShowHideEmptyToggleProperty, value);
        }

        public bool HideEmpty
        {
            get => (bool)GetValue(HideEmptyProperty);
            set => SetValue(HideEmptyProperty, value);
        }

        public string AllChipText => (string)GetValue(AllChipTextProperty);

        public string ReadyChipText => (string)GetValue(ReadyChipTextProperty);

        public string WarningChipText => (string)GetValue(WarningChipTextProperty);

        public string ErrorChipText => (string)GetValue(ErrorChipTextProperty);

        /// <summary>
        /// Maps each item type to its StatusBucket PropertyInfo, or to null when the type has none.
        /// Because a null result is cached too, reflection runs at most once per type.
        /// </summary>
        private readonly ConcurrentDictionary<Type, PropertyInfo?> _propCache = new();

        public AQStatusFilterBar()
        {
            InitializeComponent();

            // Detaching on unload stops a collection that outlives the control from holding it
            // through the handler and rescanning it.
            Unloaded += (_, _) =>
            {
                if (GetValue(ItemsSourceProperty) is INotifyCollectionChanged old)
                    old.CollectionChanged -= OnCollectionChanged;
            };

            Loaded += (_, _) =>
            {
                if (GetValue(ItemsSourceProperty) is INotifyCollectionChanged notifying)
                {
                    // Removing before adding leaves exactly one handler even if
                    // OnItemsSourceChanged already attached it or Loaded fires again. Removing a
                    // handler that is not attached does nothing.
                    notifying.CollectionChanged -= OnCollectionChanged;
                    notifying.CollectionChanged += OnCollectionChanged;
                }

                // The collection may have changed while the control was unloaded and not
                // listening, so the counts are rebuilt and the chips resynced.
                ScanAndUpdate();
                SyncChipStates((string)GetValue(SelectedStatusProperty) ?? "All");
            };
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bar = (AQStatusFilterBar)d;
            if (e.OldValue is INotifyCollectionChanged oldCC)
                oldCC.CollectionChanged -= bar.OnCollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newCC)
                newCC.CollectionChanged += bar.OnCollectionChanged;
            bar.ScanAndUpdate();
        }

        private static void OnSelectedStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bar = (AQStatusFilterBar)d;
            // A null status is treated as "All", so the All chip is checked.
            bar.SyncChipStates((string)e.NewValue! ?? "All");
        }

        /// <summary>
        /// Every change kind (add, remove, replace, reset) triggers a full recount rather than an
        /// incremental update.
        /// </summary>
        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScanAndUpdate();

        /// <summary>
        /// Clicking the chip that is already selected (other than All) clears the filter back to
        /// "All". Clicking All always yields "All". Example: SelectedStatus is "Warning", the
        /// Warning chip is clicked, and it becomes "All".
        /// </summary>
        private void OnChipClick(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton chip) return;

            // A chip without a string Tag acts as the All chip.
            var status = chip.Tag as string ?? "All";

            if (SelectedStatus == status && status != "All")
                SelectedStatus = "All";
            else
                SelectedStatus = status;

            // This call is needed even though the property callback also syncs. When the value
            // does not change (All clicked while already All), no callback fires, yet the
            // ToggleButton has already toggled itself unchecked before Click is raised. This call
            // restores it.
            SyncChipStates(SelectedStatus);
            e.Handled = true;
        }

        private void ScanAndUpdate()
        {
            // Any bucket other than exactly "Ready", "Warning" or "Error" (case-sensitive,
            // including "") counts only toward the total. Example: buckets Ready, Ready, Error, ""
            // produce "All (4)", "Ready (2)", "Warning", "Error (1)".
            int total = 0, ready = 0, warning = 0, error = 0;

            // A null source leaves every count at zero, so the captions read "All (0)", "Ready",
            // "Warning", "Error".
            if (ItemsSource != null)
            {
                foreach (var item in ItemsSource)
                {
                    total++;
                    var bucket = ReadBucket(item);
                    switch (bucket)
                    {
                        case "Ready": ready++; break;
                        case "Warning": warning++; break;
                        case "Error": error++; break;
                    }
                }
            }

            SetValue(TotalCountProperty, total);
            SetValue(AllChipTextPropertyKey, $"All ({total})");
            // A zero count shows the bare label instead of "(0)". The All caption always shows its
            // number.
            SetValue(ReadyChipTextPropertyKey, ready > 0 ? $"Ready ({ready})" : "Ready");
            SetValue(WarningChipTextPropertyKey, warning > 0 ? $"Warning ({warning})" : "Warning");
            SetValue(ErrorChipTextPropertyKey, error > 0 ? $"Error ({error})" : "Error");
        }

        /// <summary>
        /// Items implementing IStatusBucket skip reflection. Other types are read through a public
        /// property named StatusBucket. A missing property or a non-string value gives an empty
        /// string, which ScanAndUpdate then counts only in the total.
        /// </summary>
        private string ReadBucket(object item)
        {
            if (item is IStatusBucket typed)
                return typed.StatusBucket ?? string.Empty;

            var type = item.GetType();
            var prop = _propCache.GetOrAdd(type,
                t => t.GetProperty(nameof(IStatusBucket.StatusBucket)));
            return prop?.GetValue(item) as string ?? string.Empty;
        }

        /// <summary>
        /// Each chip is checked only when its name equals the status exactly, so at most one is
        /// checked, and any unknown value leaves all four unchecked. The null checks cover calls
        /// made before the markup has assigned the chip fields.
        /// </summary>
        private void SyncChipStates(string? selectedStatus)
        {
            if (ChipAll != null)
                ChipAll.IsChecked = selectedStatus == "All";
            if (ChipReady != null)
                ChipReady.IsChecked = selectedStatus == "Ready";
            if (ChipWarning != null)
                ChipWarning.IsChecked = selectedStatus == "Warning";
            if (ChipError != null)
                ChipError.IsChecked = selectedStatus == "Error";
        }
    }
}

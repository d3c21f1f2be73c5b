/*
 * Keeps a "select all" tri-state flag and an "enabled/total" count text in step with a list of
 * toggleable category items. Setting AllEnabled to true or false pushes that value onto every
 * AQCategoryItem in Categories and then recounts. Recounting derives AllEnabled back from the
 * items: true when all are enabled, false when none are, and null when they are mixed. Replacing
 * the Categories collection also triggers a recount, but toggling a single item does not reach
 * this control by itself. The item class reports that kind of change through PropertyChanged and
 * its OnEnabledChanged callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace FenbeVel.WPF.BeldaTra
{
    /// <summary>
    /// Bindable item for the multi-select list; IsEnabled is the only property that raises change
    /// notifications, the others are plain auto-properties.
    /// </summary>
    public class AQCategoryItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isEnabled = true;

        public string Name { get; set; }
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Assigning the current value raises nothing, so a bulk set that matches an item's
                // state produces no PropertyChanged and no OnEnabledChanged call.
                if (_isEnabled == value)
                    return;

                _isEnabled = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEnabled)));
                // Runs after PropertyChanged, so by the time this callback fires, bindings have
                // already been told about the new value.
                OnEnabledChanged?.Invoke();
            }
        }

        public string DisciplineShort { get; set; } = "";
        public Brush DisciplineColor { get; set; } = Brushes.Gray;

        /// <summary>
        /// Optional hook fired on every real IsEnabled change; when it is null the ?. call skips
        /// it.
        /// </summary>
        public Action OnEnabledChanged { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
    public partial class AQCategoryMultiSelect : UserControl
    {
        public static readonly DependencyProperty CategoriesProperty =
            DependencyProperty.Register(nameof(Categories),
                typeof(IEnumerable),
                typeof(AQCategoryMultiSelect),
                new FrameworkPropertyMetadata(null,
                    new PropertyChangedCallback(OnCategoriesChanged)));

        public AQCategoryMultiSelect()
        {
            InitializeComponent();
        }

        public IEnumerable Categories
        {
            get => (IEnumerable)GetValue(CategoriesProperty);
            set => SetValue(CategoriesProperty, value);
        }

        /// <summary>
        /// Fires when the Categories reference is replaced, not when items inside the same
        /// collection are added, removed or toggled.
        /// </summary>
        private static void OnCategoriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AQCategoryMultiSelect control)
                control.RefreshCounts();
        }

        /// <summary>
        /// Defaults to true and binds two-way, so a bound view-model receives the recomputed
        /// tri-state value from RefreshCounts.
        /// </summary>
        public static readonly DependencyProperty AllEnabledProperty =
            DependencyProperty.Register(nameof(AllEnabled),
                typeof(bool?),
                typeof(AQCategoryMultiSelect),
                new FrameworkPropertyMetadata(true,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    new PropertyChangedCallback(OnAllEnabledChanged)));

        public bool? AllEnabled
        {
            get => (bool?)GetValue(AllEnabledProperty);
            set => SetValue(AllEnabledProperty, value);
        }

        private static void OnAllEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The null (mixed) state fails the pattern match, so an indeterminate value coming
            // back from RefreshCounts never overwrites the items.
            if (d is AQCategoryMultiSelect control && e.NewValue is bool isEnabled)
                control.SetAllItems(isEnabled);
        }

        /// <summary>
        /// Entries that are not AQCategoryItem are skipped here and also left out of the counts.
        /// </summary>
        private void SetAllItems(bool enabled)
        {
            if (Categories == null) return;

            foreach (var item in Categories.OfType<AQCategoryItem>())
                item.IsEnabled = enabled;

            // The recount can set AllEnabled again, but it then matches the items, so the second
            // SetAllItems changes nothing and the sequence stops.
            RefreshCounts();
        }

        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        public string EnabledCountText
        {
            get => (string)GetValue(EnabledCountTextProperty);
            private set => SetValue(EnabledCountTextProperty, value);
        }

        public static readonly DependencyProperty HeaderTextProperty =
            DependencyProperty.Register(nameof(HeaderText), typeof(string), typeof(AQCategoryMultiSelect),
                new PropertyMetadata("Select All"));

        public static readonly DependencyProperty EnabledCountTextProperty =
            DependencyProperty.Register(nameof(EnabledCountText), typeof(string), typeof(AQCategoryMultiSelect),
                new PropertyMetadata("0/0"));

        private void RefreshCounts()
        {
            if (Categories == null)
            {
                EnabledCountText = "0/0";
                return;
            }

            var items = Categories.OfType<AQCategoryItem>().ToList();
            int total = items.Count;
            int enabled = items.Count(i => i.IsEnabled);
            EnabledCountText = $"{enabled}/{total}";

            // The zero check runs first, so an empty list gives "0/0" with AllEnabled false. Three
            // items with two enabled give "2/3" and null.
            if (enabled == 0) AllEnabled = false;
            else if (enabled == total) AllEnabled = true;
            else AllEnabled = null;
        }
    }
}

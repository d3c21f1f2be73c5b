/*
 * Attached properties turn a ComboBox into a type-to-filter box and can open its drop-down once it
 * loads. Turning FilterEnabled on makes the box editable and hooks Loaded, ItemsSource changes and
 * drop-down open and close. Loaded and ItemsSource changes wrap the items in a ListCollectionView
 * whose filter reads the per-box Query. The template's TextBox writes typed text into Query. A
 * Typing flag set on key-up tells DropDownOpened whether to keep that query or clear it. Per-box
 * state lives in private attached properties, and property lookups are cached in one static
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace FenbeVel.WPF;

public static class ComboBoxBehavior
{
    /// <summary>
    /// The change callback runs only when the value actually changes, so setting true twice does
    /// not subscribe twice.
    /// </summary>
    public static readonly DependencyProperty FilterEnabledProperty =
        DependencyProperty.RegisterAttached("FilterEnabled", typeof(bool), typeof(ComboBoxBehavior),
            new PropertyMetadata(false, OnFilterEnabledChanged));

    public static bool GetFilterEnabled(DependencyObject o) => (bool)o.GetValue(FilterEnabledProperty);
    public static void SetFilterEnabled(DependencyObject o, bool v) => o.SetValue(FilterEnabledProperty, v);

    /// <summary>
    /// Current filter text for each box; an empty or whitespace query lets every item through.
    /// </summary>
    private static readonly DependencyProperty QueryProperty =
        DependencyProperty.RegisterAttached("Query", typeof(string), typeof(ComboBoxBehavior),
            new PropertyMetadata(""));

    private static string GetQuery(DependencyObject o) => (string)o.GetValue(QueryProperty);
    private static void SetQuery(DependencyObject o, string v) => o.SetValue(QueryProperty, v);

    // Cờ đánh dấu đang gõ — chỉ filter, không swap ItemsSource
    private static readonly DependencyProperty TypingProperty =
        DependencyProperty.RegisterAttached("Typing", typeof(bool), typeof(ComboBoxBehavior),
            new PropertyMetadata(false));

    private static bool GetTyping(DependencyObject o) => (bool)o.GetValue(TypingProperty);
    private static void SetTyping(DependencyObject o, bool v) => o.SetValue(TypingProperty, v);

    public static readonly DependencyProperty OpenDropDownOnLoadProperty =
    DependencyProperty.RegisterAttached(
        "OpenDropDownOnLoad",
        typeof(bool),
        typeof(ComboBoxBehavior),
        new PropertyMetadata(false, OnOpenDropDownOnLoadChanged));

    public static bool GetOpenDropDownOnLoad(DependencyObject o)
        => (bool)o.GetValue(OpenDropDownOnLoadProperty);

    public static void SetOpenDropDownOnLoad(DependencyObject o, bool v)
        => o.SetValue(OpenDropDownOnLoadProperty, v);

    private static void OnOpenDropDownOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (!(d is ComboBox cb)) return;

        if ((bool)e.NewValue)
            cb.Loaded += Cb_OpenOnLoad;
        else
            cb.Loaded -= Cb_OpenOnLoad;
    }

    /// <summary>
    /// Queued at Input priority, which is below Loaded, Render and DataBind, so pending binding and
    /// layout work runs first. The IsLoaded check skips opening if the box was unloaded in the
    /// meantime.
    /// </summary>
    private static void Cb_OpenOnLoad(object sender, RoutedEventArgs e)
    {
        var cb = (ComboBox)sender;

        // Mở ngay sau khi visual sẵn sàng (tránh mở không có item)
        cb.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (cb.IsLoaded)
                cb.IsDropDownOpen = true;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    // ============================================================
    // Dynamic attachment (attach khi FilterEnabled = True)
    // ============================================================
    private static void OnFilterEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (!(d is ComboBox cb)) return;
        if ((bool)e.NewValue)
        {
            // StaysOpenOnEdit keeps the drop-down open while the text changes, so filtering is
            // visible as the user types.
            cb.IsEditable = true;
            cb.StaysOpenOnEdit = true;
            cb.IsTextSearchEnabled = false;          // Tắt tìm kiếm built-in
            cb.IsSynchronizedWithCurrentItem = false;
            cb.Loaded += Cb_Loaded;
            ItemsSourceDescriptor.AddValueChanged(cb, Cb_ItemsSourceChanged);
            cb.DropDownOpened += Cb_DropDownOpened;
            cb.DropDownClosed += Cb_DropDownClosed;
        }
        else
        {
            // Only the handlers are removed; the editable settings and any already wrapped view
            // stay in place.
            cb.Loaded -= Cb_Loaded;
            ItemsSourceDescriptor.RemoveValueChanged(cb, Cb_ItemsSourceChanged);
            cb.DropDownOpened -= Cb_DropDownOpened;
            cb.DropDownClosed -= Cb_DropDownClosed;
        }
    }

    private static void Cb_Loaded(object sender, RoutedEventArgs e)
    {
        var cb = (ComboBox)sender;

        // Reset query tại đây (an toàn, vì toàn bộ template đã được áp lên view)
        SetQuery(cb, "");

        // Hook vào CollectionView
        WrapItemsSource(cb);

        // Edit de scan TextBox trong template (phải sau ApplyTemplate, đang sau Loaded nên OK)
        var tb = cb.Template?.FindName("PART_EditableTextBox", cb) as TextBox;
        // Handlers are removed before they are added, so a box that loads again does not get
        // duplicate subscriptions.
        if (tb != null)
        {
            tb.TextChanged -= Tb_TextChanged;
            tb.TextChanged += Tb_TextChanged;

            tb.PreviewKeyUp -= Tb_KeyUp;
            tb.PreviewKeyUp += Tb_KeyUp;
        }
    }

    private static readonly DependencyPropertyDescriptor ItemsSourceDescriptor =
        DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ComboBox));

    private static void Cb_ItemsSourceChanged(object sender, EventArgs e)
    {
        if (sender is ComboBox cb) WrapItemsSource(cb);
    }

    private static void WrapItemsSource(ComboBox cb)
    {
        // An existing view is left alone. This also ends the loop when SetCurrentValue below fires
        // the ItemsSource change handler again.
        if (cb.ItemsSource == null || cb.ItemsSource is ICollectionView) return;
        // An IList is wrapped directly. Any other enumerable is copied into a snapshot, so later
        // changes to that source are not seen by the view.
        var source = cb.ItemsSource as System.Collections.IList;
        if (source == null)
        {
            var list = new List<object>();
            foreach (var x in cb.ItemsSource) list.Add(x);
            source = list;
        }
        var view = new ListCollectionView(source);
        view.Filter = o => FilterItem(cb, o);
        // Starts with no current item so the view does not preselect the first entry.
        view.MoveCurrentToPosition(-1);
        // SetCurrentValue keeps any binding on ItemsSource. A new raw source from that binding is
        // caught by the descriptor and wrapped again.
        cb.SetCurrentValue(ItemsControl.ItemsSourceProperty, view);
    }

    // ============================================================
    // TextChanged — chỉ cập nhật Query + refresh VIEW HIỆN TẠI
    // KHÔNG Set ItemsSource, KHÔNG mở/đóng dropdown
    // ============================================================
    private static void Tb_TextChanged(object sender, TextChangedEventArgs e)
    {
        var tb = sender as TextBox;
        if (tb == null) return;
        // The TextBox lives inside the ComboBox template, so the owning box is found by walking up
        // the visual tree.
        var cb = FindParent<ComboBox>(tb);
        if (cb == null) return;

        SetQuery(cb, tb.Text ?? "");
        (cb.ItemsSource as ICollectionView)?.Refresh();
    }

    private static void Tb_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var tb = sender as TextBox;
        if (tb == null) return;

        // phím điều hướng / control → bỏ qua
        switch (e.Key)
        {
            case System.Windows.Input.Key.Down:
            case System.Windows.Input.Key.Up:
            case System.Windows.Input.Key.Escape:
            case System.Windows.Input.Key.Enter:
            case System.Windows.Input.Key.Tab:
                return;
        }

        var cb = FindParent<ComboBox>(tb);
        if (cb == null) return;

        // typing thật sự → mở dropdown + lock
        if (!cb.IsDropDownOpen)
        {
            SetTyping(cb, true);
            cb.IsDropDownOpen = true;
        }
    }

    // ============================================================
    // DropDownOpened — giữ userText nếu đang "typing", reset nếu mở bằng chuột
    // Filter CHỈ refresh view hiện tại, KHÔNG swap ItemsSource.
    // ============================================================
    private static void Cb_DropDownOpened(object sender, EventArgs e)
    {
        var cb = sender as ComboBox;
        if (cb == null) return;

        // If the user types "ab" into a closed box, TextChanged sets Query to "ab" and key-up
        // opens the box with Typing set, so "ab" stays applied. Opening with the mouse leaves
        // Typing false, so the query is cleared and the full list shows.
        if (!GetTyping(cb))
        {
            SetQuery(cb, "");
            (cb.ItemsSource as ICollectionView)?.Refresh();
        }

        SetTyping(cb, false);
    }

    private static void Cb_DropDownClosed(object sender, EventArgs e)
    {
        var cb = sender as ComboBox;
        if (cb == null) return;

        // Closing always clears the filter, so the next open starts from the full list.
        SetTyping(cb, false);
        SetQuery(cb, "");
        (cb.ItemsSource as ICollectionView)?.Refresh();
    }
    
    private static bool FilterItem(ComboBox cb, object item)
    {
        string q = GetQuery(cb);
        if (string.IsNullOrWhiteSpace(q)) return true;

        string txt = SearchText(cb, item);
        // Case-insensitive substring match: query "ab" matches "Cable".
        return txt.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string SearchText(ComboBox cb, object item)
    {
        if (item == null) return "";
        if (item is string s) return s;

        // Matches against the box's TextSearch.TextPath value plus any Description property. For
        // example, Name "Pipe" and Description "Steel" give "Pipe Steel". Without a Description,
        // the Trim drops the trailing space.
        string path = System.Windows.Controls.TextSearch.GetTextPath(cb);
        string a = GetProp(item, path);
        string b = GetProp(item, "Description");
        return (a + " " + b).Trim();
    }

    /// <summary>
    /// Keyed by runtime type and property name. It also stores null for missing properties, so a
    /// failed lookup is not repeated.
    /// </summary>
    private static readonly Dictionary<(Type, string), PropertyInfo> _propCache =
    new Dictionary<(Type, string), PropertyInfo>();

    private static string GetProp(object item, string path)
    {
        if (item == null) return "";
        if (string.IsNullOrEmpty(path)) return item.ToString();

        var key = (item.GetType(), path);
        if (!_propCache.TryGetValue(key, out var p))
        {
            // The path is looked up as a single public property name, so a dotted path finds
            // nothing and yields "".
            p = item.GetType().GetProperty(path);
            _propCache[key] = p;
        }

        return p?.GetValue(item)?.ToString() ?? "";
    }

    private static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // Starts from the parent, so the child itself is never returned even if it is a T.
        var p = System.Windows.Media.VisualTreeHelper.GetParent(child);
        while (p != null && !(p is T)) p = System.Windows.Media.VisualTreeHelper.GetParent(p);
        return p as T;
    }
}

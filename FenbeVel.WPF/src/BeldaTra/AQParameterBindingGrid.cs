/*
 * Wraps Revit element parameters as editable rows for a WPF grid control, filters them, and passes
 * committed edits out as events. LoadFromElement builds one AQParamItem per parameter of the
 * element, and optionally of its type, then sorts them and assigns them to Parameters. Each
 * assignment of Parameters recounts the rows and rebuilds FilteredParams, and every filter
 * property change rebuilds it again. When a grid cell edit is committed, the item compares the
 * edited text with the parameter's current raw value. If they differ, it raises ValueCommitted,
 * which the control re-raises as ParameterValueCommitted. Nothing here writes to the Revit
 * parameter; a subscriber has to apply the value and then call RefreshDisplay on the item.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace FenbeVel.WPF.BeldaTra;

// ══════════════════════════════════════════════════════════════════════════════
// ══════════════════════════════════════════════════════════════════════════════
// AQParamItem
// ══════════════════════════════════════════════════════════════════════════════

public class AQParamItem : INotifyPropertyChanged
{
    /// <summary>
    /// The wrapped Revit parameter, kept so that CommitEdit can compare against its current value
    /// and RefreshDisplay can read it again.
    /// </summary>
    private readonly Parameter _param;
    /// <summary>
    /// Holds the raw, culture-invariant text the user edits, as opposed to the unit-formatted
    /// DisplayValue.
    /// </summary>
    private string _editValue;

    public string Name { get; }
    public string GroupName { get; }
    public StorageType StorageType { get; }
    /// <summary>
    /// Long-form type name for this row. Any storage type other than the four listed, such as None,
    /// reads "None".
    /// </summary>
    public string StorageTypeLabel => StorageType switch
    {
        StorageType.Double  => "Real Number",
        StorageType.Integer => "Integer",
        StorageType.String  => "Text",
        StorageType.ElementId => "Element ID",
        _                   => "None"
    };
    public AQParamSource Source { get; }
    public AQParamScope  Scope  { get; }
    public bool IsReadOnly { get; }

    /// <summary>
    /// The setter returns early on equal text, so writing the same value raises no PropertyChanged.
    /// </summary>
    public string EditValue
    {
        get => _editValue;
        set { if (_editValue == value) return; _editValue = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Set only in the constructor and in RefreshDisplay, so later changes to the model stay hidden
    /// until RefreshDisplay is called.
    /// </summary>
    public string DisplayValue { get; private set; }

    /// <summary>
    /// Raised only by CommitEdit. It carries the Parameter and the new raw text and leaves the
    /// write to the listener.
    /// </summary>
    public event EventHandler<AQParamValueChangedArgs> ValueCommitted;

    public AQParamItem(Parameter param, AQParamScope scope)
    {
        // Only a null parameter throws here. A missing definition falls back to "(unknown)" and,
        // through GetGroupLabel, to the "Other" group.
        _param    = param ?? throw new ArgumentNullException(nameof(param));
        Name      = param.Definition?.Name ?? "(unknown)";
        Scope     = scope;
        IsReadOnly = param.IsReadOnly;
        StorageType = param.StorageType;
        GroupName   = GetGroupLabel(param);
        // A shared parameter counts as Shared; a non-shared internal definition that is not tied to a
        // built-in parameter counts as Project; anything else is treated as BuiltIn.
        Source      = param.IsShared
                      ? AQParamSource.Shared
                      : (param.Definition is InternalDefinition idef && idef.BuiltInParameter == BuiltInParameter.INVALID
                         ? AQParamSource.Project : AQParamSource.BuiltIn);
        // Both values are read once at construction, from the same parameter, so they match the
        // model at that moment.
        DisplayValue = GetDisplayValue(param);
        _editValue   = GetEditValue(param);
    }

    internal void CommitEdit()
    {
        // Read-only parameters never raise ValueCommitted, whatever text the grid holds.
        if (IsReadOnly) return;
        // Compares against a fresh raw read, so an edit that ends up equal to the stored value
        // raises nothing. For example, "3" for a double stored as 3.0 gives "3" == "3".
        if (EditValue == GetEditValue(_param)) return;
        ValueCommitted?.Invoke(this, new AQParamValueChangedArgs(_param, EditValue));
    }

    public void RefreshDisplay()
    {
        // Reads the parameter again after a subscriber has written it. The field is set directly,
        // so the setter's equality check is skipped and both notifications fire unconditionally.
        DisplayValue = GetDisplayValue(_param);
        _editValue   = GetEditValue(_param);
        OnPropertyChanged(nameof(DisplayValue));
        OnPropertyChanged(nameof(EditValue));
    }

    /// <summary>
    /// Builds the user-facing text. For numbers it prefers Revit's formatted value string (with
    /// units) and otherwise falls back to the plain number. Any exception, or an unhandled storage
    /// type, yields an empty string.
    /// </summary>
    private static string GetDisplayValue(Parameter p)
    {
        if (p == null) return string.Empty;
        try
        {
            if (p.StorageType == StorageType.Double)
                return p.AsValueString() ?? p.AsDouble().ToString("G6");
            if (p.StorageType == StorageType.String)
                return p.AsString() ?? string.Empty;
            if (p.StorageType == StorageType.Integer)
                return p.AsValueString() ?? p.AsInteger().ToString();
            if (p.StorageType == StorageType.ElementId)
            {
                var id = p.AsElementId();
                // An invalid id shows "(none)"; any other id shows its numeric value.
                return id == ElementId.InvalidElementId ? "(none)" : id.Value.ToString();
            }
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Builds the text that CommitEdit compares and that listeners receive. Unlike GetDisplayValue,
    /// it never uses unit-formatted strings, and a failure yields an empty string.
    /// </summary>
    private static string GetEditValue(Parameter p)
    {
        if (p == null) return string.Empty;
        try
        {
            return p.StorageType switch
            {
                StorageType.String  => p.AsString() ?? string.Empty,
                StorageType.Integer => p.AsInteger().ToString(),
                StorageType.Double  => p.AsDouble().ToString("G15", CultureInfo.InvariantCulture),
                StorageType.ElementId => p.AsElementId().Value.ToString(),
                _                  => string.Empty
            };
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Uses Revit's label for the definition's group. A null group or any exception puts the row
    /// under "Other".
    /// </summary>
    private static string GetGroupLabel(Parameter p)
    {
        try
        {
            var g = p.Definition?.GetGroupTypeId();
            if (g != null) return LabelUtils.GetLabelForGroup(g);
        }
        catch { }
        return "Other";
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string name = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Pairs the live Parameter with the raw edit text taken from AQParamItem.EditValue.
/// </summary>
public class AQParamValueChangedArgs : EventArgs
{
    public Parameter Parameter { get; }
    public string NewRawValue  { get; }
    public AQParamValueChangedArgs(Parameter parameter, string newRawValue)
    { Parameter = parameter; NewRawValue = newRawValue; }
}

// ══════════════════════════════════════════════════════════════════════════════
// Ultility
// ══════════════════════════════════════════════════════════════════════════════


public class StorageTypeToIconConverter : IValueConverter
{
    /// <summary>
    /// Maps a storage type to a one-character glyph. Non-StorageType input gets a dash.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is StorageType st)
        {
            return st switch
            {
                StorageType.Double => "↔",
                StorageType.Integer => "#",
                StorageType.String => "A",
                StorageType.ElementId => "⊕",
                _ => "—"
            };
        }
        return "—";
    }
    /// <summary>
    /// One-way only: converting back always returns null.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => null;
}

public class StorageTypeToLabelConverter : IValueConverter
{
    /// <summary>
    /// Short form of StorageTypeLabel. A value that is not a StorageType gets a dash.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is StorageType st)
        {
            return st switch
            {
                StorageType.Double => "Real",
                StorageType.Integer => "Int",
                StorageType.String => "Text",
                StorageType.ElementId => "ID",
                _ => "—"
            };
        }
        return "—";
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => null;
}

/// <summary>Icon mini BIP / Shared Parameter / Project Parameter.</summary>
public class ParamSourceToLabelConverter : IValueConverter
{
    /// <summary>
    /// Maps a source value to a two-letter tag. Any other input, including null, gives "?".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is AQParamSource src)
        {
            return src switch
            {
                AQParamSource.BuiltIn => "BIP",
                AQParamSource.Shared => "SP",
                AQParamSource.Project => "PP",
                _ => "?"
            };
        }
        return "?";
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => null;
}

// ══════════════════════════════════════════════════════════════════════════════
// AQParameterBindingGrid
// ══════════════════════════════════════════════════════════════════════════════

public partial class AQParameterBindingGrid : UserControl
{
    /// <summary>
    /// The full, unfiltered row set. Replacing it recounts the rows and reapplies the filter
    /// through OnParametersChanged.
    /// </summary>
    public static readonly DependencyProperty ParametersProperty =
        DependencyProperty.Register(nameof(Parameters),
            typeof(ObservableCollection<AQParamItem>), typeof(AQParameterBindingGrid),
            new PropertyMetadata(null, OnParametersChanged));

    /// <summary>
    /// Output of ApplyFilter. It is replaced with a new collection on every pass rather than
    /// changed in place.
    /// </summary>
    public static readonly DependencyProperty FilteredParamsProperty =
        DependencyProperty.Register(nameof(FilteredParams),
            typeof(ObservableCollection<AQParamItem>), typeof(AQParameterBindingGrid),
            new PropertyMetadata(new ObservableCollection<AQParamItem>()));

    /// <summary>
    /// Counts every loaded row before filtering, so it can differ from FilteredParams.Count.
    /// </summary>
    public static readonly DependencyProperty TotalParamCountProperty =
        DependencyProperty.Register(nameof(TotalParamCount),
            typeof(int), typeof(AQParameterBindingGrid),
            new PropertyMetadata(0));

    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(AQParameterBindingGrid),
            new PropertyMetadata(false));

    /// <summary>
    /// This property and all six Show* flags below rerun ApplyFilter whenever their value changes.
    /// </summary>
    public static readonly DependencyProperty SearchTextProperty =
        DependencyProperty.Register(nameof(SearchText), typeof(string), typeof(AQParameterBindingGrid),
            new PropertyMetadata(string.Empty, OnFilterChanged));
    public static readonly DependencyProperty ShowBuiltInProperty =
        DependencyProperty.Register(nameof(ShowBuiltIn), typeof(bool), typeof(AQParameterBindingGrid),
            new PropertyMetadata(true, OnFilterChanged));
    public static readonly DependencyProperty ShowSharedProperty =
        DependencyProperty.Register(nameof(ShowShared), typeof(bool), typeof(AQParameterBindingGrid),
            new PropertyMetadata(true, OnFilterChanged));
    public static readonly DependencyProperty ShowProjectProperty =
        DependencyProperty.Register(nameof(ShowProject), typeof(bool), typeof(AQParameterBindingGrid),
            new PropertyMetadata(true, OnFilterChanged));
    public static readonly DependencyProperty ShowInstanceProperty =
        DependencyProperty.Register(nameof(ShowInstance), typeof(bool), typeof(AQParameterBindingGrid),
            new PropertyMetadata(true, OnFilterChanged));
    public static readonly DependencyProperty ShowTypeProperty =
        DependencyProperty.Register(nameof(ShowType), typeof(bool), typeof(AQParameterBindingGrid),
            new PropertyMetadata(true, OnFilterChanged));
    public static readonly DependencyProperty ShowReadOnlyProperty =
        DependencyProperty.Register(nameof(ShowReadOnly), typeof(bool), typeof(AQParameterBindingGrid),
            new PropertyMetadata(true, OnFilterChanged));

    public ObservableCollection<AQParamItem> Parameters
    {
        get => (ObservableCollection<AQParamItem>)GetValue(ParametersProperty);
        set => SetValue(ParametersProperty, value);
    }

    public ObservableCollection<AQParamItem> FilteredParams
    {
        get => (ObservableCollection<AQParamItem>)GetValue(FilteredParamsProperty);
        private set => SetValue(FilteredParamsProperty, value);
    }

    public int TotalParamCount
    {
        get => (int)GetValue(TotalParamCountProperty);
        private set => SetValue(TotalParamCountProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public string SearchText
    {
        get => (string)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }
    public bool ShowBuiltIn
    {
        get => (bool)GetValue(ShowBuiltInProperty);
        set => SetValue(ShowBuiltInProperty, value);
    }
    public bool ShowShared
    {
        get => (bool)GetValue(ShowSharedProperty);
        set => SetValue(ShowSharedProperty, value);
    }
    public bool ShowProject
    {
        get => (bool)GetValue(ShowProjectProperty);
        set => SetValue(ShowProjectProperty, value);
    }
    public bool ShowInstance
    {
        get => (bool)GetValue(ShowInstanceProperty);
        set => SetValue(ShowInstanceProperty, value);
    }
    public bool ShowType
    {
        get => (bool)GetValue(ShowTypeProperty);
        set => SetValue(ShowTypeProperty, value);
    }
    public bool ShowReadOnly
    {
        get => (bool)GetValue(ShowReadOnlyProperty);
        set => SetValue(ShowReadOnlyProperty, value);
    }

    /// <summary>
    /// Re-raised from individual items with this control as sender, so a host only subscribes once.
    /// </summary>
    public event EventHandler<AQParamValueChangedArgs> ParameterValueCommitted;

    public AQParameterBindingGrid() { InitializeComponent(); }

    // ───────────────────────────────────────────────────────────────────────
    public void LoadFromElement(Element element, bool includeType = false)
    {
        // A null element empties the grid the same way Clear does.
        if (element == null) { Clear(); return; }

        // Items are gathered first and then sorted by group and name into a new collection.
        // Assigning that collection runs the filter, and each item is subscribed after that.
        var items = new ObservableCollection<AQParamItem>();
        foreach (Parameter p in element.Parameters)
        {
            // A parameter whose wrapper constructor throws is skipped silently, so the row count
            // can be lower than element.Parameters.
            try { items.Add(new AQParamItem(p, AQParamScope.Instance)); }
            catch { }
        }

        if (includeType)
        {
            // The type comes from the element's type id. If the lookup gives null, only instance
            // rows are loaded. Rows with the same name from instance and type are both kept, told
            // apart by Scope.
            var elemType = element.Document?.GetElement(element.GetTypeId());
            if (elemType != null)
                foreach (Parameter p in elemType.Parameters)
                {
                    try { items.Add(new AQParamItem(p, AQParamScope.Type)); }
                    catch { }
                }
        }

        // Sort: theo GroupName, rồi Name
        Parameters = new ObservableCollection<AQParamItem>(
            items.OrderBy(i => i.GroupName).ThenBy(i => i.Name));

        // Subscribe ValueCommitted for all items
        foreach (var item in Parameters)
            item.ValueCommitted += Item_ValueCommitted;
    }

    /// <summary>
    /// Unsubscribes before replacing the collection, because UnsubscribeAll walks the current
    /// Parameters and the old items would otherwise keep forwarding commits.
    /// </summary>
    public void Clear()
    {
        UnsubscribeAll();
        Parameters = new ObservableCollection<AQParamItem>();
    }

    // ───────────────────────────────────────────────────────────────────────
    private static void OnParametersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Runs only when the Parameters reference changes. Adding or removing items in the
        // existing collection neither recounts nor refilters.
        var ctrl = (AQParameterBindingGrid)d;
        ctrl.TotalParamCount = ctrl.Parameters?.Count ?? 0;
        ctrl.ApplyFilter();
    }

    /// <summary>
    /// Shared callback for the search text and every Show* flag.
    /// </summary>
    private static void OnFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((AQParameterBindingGrid)d).ApplyFilter();

    /// <summary>
    /// A row must pass, in order, the source flag, the scope flag, the read-only flag and then the
    /// search text. The first failing test rejects it.
    /// </summary>
    private void ApplyFilter()
    {
        if (Parameters == null)
        {
            FilteredParams = new ObservableCollection<AQParamItem>();
            return;
        }

        // Trimmed and lower-cased once per pass. For example, "  Area " becomes "area", which
        // matches a parameter named "Gross Area".
        var search = (SearchText ?? string.Empty).Trim().ToLowerInvariant();

        var filtered = Parameters.Where(p =>
        {
            // Source filter
            bool ok = p.Source switch
            {
                AQParamSource.BuiltIn => ShowBuiltIn,
                AQParamSource.Shared => ShowShared,
                AQParamSource.Project => ShowProject,
                _ => true
            };
            if (!ok) return false;
            // Scope values other than Instance or Type always pass, as do sources other than the
            // three named above.
            ok = p.Scope switch
            {
                AQParamScope.Instance => ShowInstance,
                AQParamScope.Type => ShowType,
                _ => true
            };
            if (!ok) return false;
            // Read-only rows are hidden only when ShowReadOnly is false; editable rows are
            // unaffected.
            if (!ShowReadOnly && p.IsReadOnly) return false;

            if (!string.IsNullOrEmpty(search))
            {
                // Matches a case-insensitive substring against the name, group or formatted
                // display value, but not the raw edit value.
                bool match = p.Name.ToLowerInvariant().Contains(search)
                          || p.GroupName.ToLowerInvariant().Contains(search)
                          || p.DisplayValue.ToLowerInvariant().Contains(search);
                if (!match) return false;
            }
            return true;
        });

        // The collection constructor enumerates the lazy query here, so the flags are read at this
        // moment.
        FilteredParams = new ObservableCollection<AQParamItem>(filtered);
    }

    // ───────────────────────────────────────────────────────────────────────
    private void ParamGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits are ignored, so the item keeps its typed text until the next
        // RefreshDisplay or reload.
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (e.Row.Item is AQParamItem item)
            item.CommitEdit();
    }

    /// <summary>
    /// Forwards the original args unchanged, so the host receives the live Parameter and the raw
    /// text.
    /// </summary>
    private void Item_ValueCommitted(object sender, AQParamValueChangedArgs e)
        => ParameterValueCommitted?.Invoke(this, e);

    /// <summary>
    /// Does nothing when Parameters is null. Otherwise it detaches the forwarder from every current
    /// item.
    /// </summary>
    private void UnsubscribeAll()
    {
        if (Parameters == null) return;
        foreach (var item in Parameters)
            item.ValueCommitted -= Item_ValueCommitted;
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using FenbeVel.WPF;

namespace FenbeVel;

/// <summary>
/// Reorder wizard — the self-contained sub-dialog view model.
///
/// Contract:
///   1. Caller seeds through the constructor: (set name, item list).
///   2. The wizard reorders via the Move Top / Up / Down / Bottom / Sort
///      buttons only — NEVER mutates Revit state on its own.
///   3. On OK, <see cref="Confirmed"/> is true and <see cref="Items"/>
///      holds the final order for the caller to read.
/// </summary>
public class SheetOrderViewModel : ViewModelBase
{
    private SheetOrderItem? _selectedItem;
    private string          _statusText;

    // ── Public state ────────────────────────────────────────────────────────

    /// <summary>True if the user clicked OK; false if they Cancelled.</summary>
    public bool Confirmed { get; private set; } = false;

    /// <summary>The authoritative ordered list. Seeded from the constructor;
    /// mutated only by Move Top / Up / Down / Bottom / Sort.</summary>
    public ObservableCollection<SheetOrderItem> Items { get; }
        = new ObservableCollection<SheetOrderItem>();

    /// <summary>View-sheet-set name — shown in the window title.</summary>
    public string                  SetName       { get; }

    // ── Controls ────────────────────────────────────────────────────────────

    public ICommand                MoveTopCommand    { get; }
    public ICommand                MoveUpCommand     { get; }
    public ICommand                MoveDownCommand   { get; }
    public ICommand                MoveBottomCommand { get; }
    public ICommand                SortByNumberCommand { get; }
    public ICommand                OkCommand          { get; }
    public ICommand                CancelCommand      { get; }

    public Action? CloseAction { get; set; }

    public SheetOrderItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Forces WPF to re-evaluate CanExecute so the move buttons enable or disable with the
            // selection.
            if (SetProperty(ref _selectedItem, value))
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    // ── Ctor ────────────────────────────────────────────────────────────────

    public SheetOrderViewModel(
        string                      setName,
        IEnumerable<SheetOrderItem> items)
    {
        SetName = setName;
        foreach (var it in items) Items.Add(it);
        // Positions are assigned immediately so the grid never shows the incoming values.
        Renumber();

        // ── RelayCommand wiring — the CanExecute predicate gates each
        //    button, so the actions don't check CanMoveX again.
        MoveTopCommand        = new RelayCommand(() => Move(-Items.Count), CanMoveUp);
        MoveUpCommand         = new RelayCommand(() => Move(-1),            CanMoveUp);
        MoveDownCommand       = new RelayCommand(() => Move(1),             CanMoveDown);
        // +Count clamps to the last index, e.g. from 2 of 5 rows it lands at index 4.
        MoveBottomCommand     = new RelayCommand(() => Move( Items.Count),  CanMoveDown);
        SortByNumberCommand   = new RelayCommand(SortByNumber,               () => Items.Count > 1);
        OkCommand             = new RelayCommand(Ok,                         () => Items.Count > 0);
        // Cancel has no predicate, so it is always enabled.
        CancelCommand         = new RelayCommand(Cancel,                     null);

        StatusText = $"{Items.Count} mục trong set \"{setName}\".";
    }

    // ── Command handlers ────────────────────────────────────────────────────

    private bool CanMoveUp()
    {
        // IndexOf is -1 for an item no longer in Items, which also disables both moves.
        if (SelectedItem == null) return false;
        int idx = Items.IndexOf(SelectedItem);
        return idx > 0;
    }

    private bool CanMoveDown()
    {
        if (SelectedItem == null) return false;
        int idx = Items.IndexOf(SelectedItem);
        return idx < Items.Count - 1;
    }

    /// <summary>
    /// Move the selected item by delta slots. Negative = up, positive =
    /// down; pass ±Items.Count to jump to top / bottom. Shared path for
    /// all four arrow buttons so row numbers, selection, and the command
    /// manager all stay in sync through one code path.
    /// </summary>
    private void Move(int delta)
    {
        var current = SelectedItem;
        if (current == null) return;

        int fromIdx = Items.IndexOf(current);
        if (fromIdx < 0) return;

        // Clamp keeps the target inside the list; an empty list never reaches here because
        // selection would be null.
        int toIdx = Math.Clamp(fromIdx + delta, 0, Items.Count - 1);
        if (toIdx == fromIdx) return;

        // ObservableCollection.Move keeps the same instance, so the grid reuses the row instead of
        // rebuilding it.
        Items.Move(fromIdx, toIdx);
        Renumber();

        // Keep the moved row selected so successive Up/Down presses walk
        // it to where the user wants it without re-picking the row.
        SelectedItem = current;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Groups rows by kind, then sorts naturally by sheet number (or name
    /// when the number is empty): A1, A2 … A10, A11, not A1, A10, A11, A2.
    /// </summary>
    private void SortByNumber()
    {
        // Kind is compared ordinally, so rows group by exact kind text before natural number order
        // applies.
        var sorted = Items
            .OrderBy(x => x.Kind,   StringComparer.Ordinal)
            .ThenBy (x => string.IsNullOrEmpty(x.Number) ? x.Name : x.Number,
                     SheetOrderNaturalComparer.Instance)
            .ToList();

        // Clearing drops the selection in the grid; SelectedItem may still point at the old row
        // afterwards.
        Items.Clear();
        foreach (var it in sorted) Items.Add(it);
        Renumber();
        StatusText = "Đã sắp theo Sheet Number.";
    }

    /// <summary>
    /// Rebuild 1-based <see cref="SheetOrderItem.Position"/> on every item.
    /// Every move/sort path calls this so the on-screen number always
    /// matches the list order.
    /// </summary>
    private void Renumber()
    {
        for (int i = 0; i < Items.Count; ++i)
            Items[i].Position = i + 1;
    }

    private void Ok()
    {
        Confirmed = true;
        CloseAction?.Invoke();
    }

    private void Cancel()
    {
        Confirmed = false;
        CloseAction?.Invoke();
    }
}

/// <summary>
/// Natural ordering for CAD sheet numbers: digit groups compare as
/// integers, other characters compare case-insensitively. "A2" then
/// sorts before "A10".
/// </summary>
internal sealed class SheetOrderNaturalComparer : IComparer<string>
{
    public static readonly SheetOrderNaturalComparer Instance = new();

    public int Compare(string? a, string? b)
    {
        // Nulls sort first; equal references short-circuit to 0.
        if (ReferenceEquals(a, b)) return 0;
        if (a == null)             return -1;
        if (b == null)             return 1;

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // A digit run on both sides compares as a whole number: "A2" vs "A10" compares 2 with
            // 10.
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int startA = i, startB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;

                // Leading zeros are stripped, so "007" and "7" compare equal and the loop moves
                // on.
                var secA = a.AsSpan(startA, i - startA).TrimStart('0');
                var secB = b.AsSpan(startB, j - startB).TrimStart('0');
                // After trimming, a longer run is a larger number: "10" beats "9" by length alone.
                if (secA.Length != secB.Length)
                    return secA.Length - secB.Length;   // shorter run = smaller number
                // Equal lengths can then be compared digit by digit ordinally.
                int cmp = secA.CompareTo(secB, StringComparison.Ordinal);
                if (cmp != 0) return cmp;
            }
            else
            {
                // Non-digits compare after invariant upper-casing, so "a1" and "A1" tie.
                int cmp = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (cmp != 0) return cmp;
                i++; j++;
            }
        }
        // When one string is a prefix of the other, the one with fewer remaining characters sorts
        // first.
        return (a.Length - i) - (b.Length - j);  // shorter string = smaller
    }
}

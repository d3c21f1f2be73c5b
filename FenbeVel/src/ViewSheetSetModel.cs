using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Immutable snapshot of a Revit ViewSheetSet:
///   (a) the set's name,
///   (b) the print order as an ordered list of ElementId values.
/// </summary>
public class ViewSheetSetModel
{
    /// <summary>
    /// ElementId values are stored as long so lookups do not depend on ElementId equality.
    /// </summary>
    private readonly List<long>      _ordered;   // snapshot, immutable
    private readonly HashSet<long>   _ids;       // O(1) Contains

    public string              Name         { get; }
    public IReadOnlyList<long> OrderedIds   => _ordered;

    public ViewSheetSetModel(string name, IEnumerable<long>? orderedElementIdValues)
    {
        Name     = name;
        // A null source gives an empty snapshot; the list is copied so later changes to the source
        // do not leak in.
        _ordered = orderedElementIdValues?.ToList() ?? new List<long>();
        _ids     = new HashSet<long>(_ordered);
    }

    /// <summary>O(1) membership test against the snapshot.</summary>
    public bool Contains(ElementId id) => _ids.Contains(id.Value);

    /// <summary>
    /// Print-order index for <paramref name="id"/>, or int.MaxValue if
    /// absent so callers bucket unmapped items to the end.
    /// </summary>
    public int IndexOf(ElementId id)
    {
        // IndexOf is a linear scan, unlike Contains; duplicates return the first slot.
        int i = _ordered.IndexOf(id.Value);
        return i >= 0 ? i : int.MaxValue;
    }

    /// <summary>Display label for WPF comboboxes.</summary>
    public override string ToString() => Name;
}

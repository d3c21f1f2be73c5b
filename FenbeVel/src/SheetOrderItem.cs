using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel;

/// <summary>
/// View-model for a single row in the reorder list. Intentionally
/// small — the dialog just shows the display fields and re-numbers
/// positions after each move or sort.
/// </summary>
public class SheetOrderItem : ViewModelBase
{
    /// <summary>
    /// Only Position raises change notification; the other fields are set once through init.
    /// </summary>
    private int _position;

    /// <summary>
    /// 1-based print slot. Recomputed after every move / sort so the
    /// on-screen number always matches the position in the list.
    /// </summary>
    public int Position
    {
        get => _position;
        set => SetProperty(ref _position, value);
    }

    /// <summary>Kind of the row (sheet or view).</summary>
    public string Kind { get; init; }

    /// <summary>Sheet number of the row.</summary>
    public string Number { get; init; }

    /// <summary>Title of the view/sheet in the active document.</summary>
    public string Name { get; init; }

    /// <summary>Model view ElementId — passed back to ApplyOrder.</summary>
    public ElementId ElementId { get; init; }
}

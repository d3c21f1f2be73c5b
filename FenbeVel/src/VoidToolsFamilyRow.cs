/*
 * One editable family row for a list, raising change notifications through the base SetProperty.
 * String setters turn null into empty, Weight is clamped, and SymbolId is a plain property that
 * raises no notification.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel;

public sealed class VoidToolsFamilyRow : ViewModelBase
{
    private bool _isActive = true;
    private string _familyName = string.Empty;
    private string _typeName = string.Empty;
    private string _shape = string.Empty;
    private int _weight = 50;
    private string _status = "Ready";

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public string FamilyName
    {
        get => _familyName;
        set => SetProperty(ref _familyName, value ?? string.Empty);
    }

    public string TypeName
    {
        get => _typeName;
        set => SetProperty(ref _typeName, value ?? string.Empty);
    }

    public string Shape
    {
        get => _shape;
        set => SetProperty(ref _shape, value ?? string.Empty);
    }

    public int Weight
    {
        get => _weight;
        // Values are clamped before storing: 150 becomes 100 and -5 becomes 0.
        set => SetProperty(ref _weight, Math.Clamp(value, 0, 100));
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value ?? string.Empty);
    }

    /// <summary>
    /// Starts as InvalidElementId until a loaded symbol is assigned.
    /// </summary>
    public ElementId SymbolId { get; set; } = ElementId.InvalidElementId;
}

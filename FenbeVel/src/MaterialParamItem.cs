/*
 * Wraps one Revit parameter as a bindable list row. It holds a snapshot of the parameter's name,
 * displayed value and owner category, plus whether it came from the element type. Only IsChecked
 * and MaterialName go through SetProperty; the other properties are plain.
 */
using System.Windows;
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel;

public class MaterialParamItem : RevitViewModelBase
{
    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    public string Name { get; set; }

    private string _materialName;
    public string MaterialName
    {
        get => _materialName;
        set => SetProperty(ref _materialName, value);
    }
    public Parameter Parameter { get; set; }

    public bool IsTypeParameter { get; set; }
    public string CategoryName { get; set; }

    /// <summary>
    /// Values are read once here; after a write the owner sets MaterialName again.
    /// </summary>
    public MaterialParamItem(Parameter p, bool isType)
    {
        Parameter = p;
        Name = p.Definition.Name;
        IsTypeParameter = isType;
        // A parameter with no displayable value shows as <None>.
        MaterialName = p.AsValueString() ?? "<None>";
        // Uses the owning element's category, or Unknown when that element has no category.
        CategoryName = p.Element.Category?.Name ?? "Unknown";
    }
}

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
    public string MaterialName { get; set; }
    public Parameter Parameter { get; set; }

    public bool IsTypeParameter { get; set; }
    public string CategoryName { get; set; }

    /// <summary>
    /// Values are read once here, so the displayed material name goes stale if the parameter
    /// changes later.
    /// </summary>
    public MaterialParamItem(Parameter p, bool isType)
    {
        Parameter = p;
        Name = p.Definition.Name;
        IsTypeParameter = isType;
        // AsValueString may return null when no material is set; "<None>" is shown then.
        MaterialName = p.AsValueString() ?? "<None>";
        // For a type parameter, Element is the type, so this is the type's category.
        CategoryName = p.Element.Category?.Name ?? "Unknown";
    }
}

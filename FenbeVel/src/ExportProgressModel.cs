/*
 * Tracks one item of an export run for one format: it copies identity fields and the custom name
 * from an ExportItemModel and exposes a Progress text that raises change notifications.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel;

public class ExportProgressModel : ViewModelBase
{
    string _customFileName;
    string _progress;

    public ElementId ElementId   { get; init; }
    public ExportItemType ItemType { get; init; }
    public string Number         { get; init; }
    public string Name           { get; init; }
    public string Format         { get; init; }
    public string Size           { get; init; }

    public string CustomFileName
    {
        get => _customFileName;
        set => SetProperty(ref _customFileName, value);
    }

    public string Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    /// <summary>
    /// Values are copied at construction, so later edits to the source item's CustomFileName are
    /// not reflected; Progress starts as "Pending".
    /// </summary>
    public ExportProgressModel(ExportItemModel item, string format)
    {
        ElementId      = item.ElementId;
        ItemType       = item.ItemType;
        Number         = item.Number;
        Name           = item.Name;
        Size           = item.Size;
        CustomFileName = item.CustomFileName;
        Format         = format;
        Progress       = "Pending";
    }
}

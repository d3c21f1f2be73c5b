/*
 * Row model for one exportable sheet or view: identity fields are fixed at construction, while the
 * custom file name and the selection flag raise change notifications so the UI can edit them.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel;

public class ExportItemModel : ViewModelBase
{
    string _customFileName;
    bool _isSelected;

    public ElementId ElementId { get; init; }
    public ExportItemType ItemType { get; init; }
    public string Number { get; init; }
    public string Name { get; init; }
    public string Revision { get; init; }
    public string Size { get; init; }
    public string SheetCollection { get; init; }
    public bool AppearsInSheetList { get; init; }

    public string CustomFileName
    {
        get => _customFileName;
        set => SetProperty(ref _customFileName, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Number and name come from the ViewSheet; size, revision and collection text are computed by
    /// the caller.
    /// </summary>
    public ExportItemModel(ViewSheet sheet, string size, string revision,
        string collection, bool appearsInSheetList)
    {
        ElementId = sheet.Id;
        ItemType = ExportItemType.Sheet;
        Number = sheet.SheetNumber;
        Name = sheet.Name;
        Size = size;
        Revision = revision;
        SheetCollection = collection;
        AppearsInSheetList = appearsInSheetList;
        CustomFileName = string.Empty;
    }

    /// <summary>
    /// Views get empty number, size, revision and collection, and are never marked as appearing in
    /// the sheet list.
    /// </summary>
    public ExportItemModel(View view)
    {
        ElementId = view.Id;
        ItemType = ExportItemType.View;
        Number = string.Empty;
        Name = view.Name;
        Size = string.Empty;
        Revision = string.Empty;
        SheetCollection = string.Empty;
        AppearsInSheetList = false;
        CustomFileName = string.Empty;
    }
}

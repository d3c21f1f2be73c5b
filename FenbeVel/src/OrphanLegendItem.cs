/*
 * Row model for a legend component flagged as orphaned, holding ids, names and a status read once
 * from the component and its element type. The constructor copies everything at creation, and only
 * IsSelected changes later and notifies bound views. StatusText and Bucket are derived from the
 * stored status and the type's category.
 */
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel;

public class OrphanLegendItem : ViewModelBase
{
    private bool isSelected;
    public bool IsSelected
    {
        get => isSelected;
        set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    public ElementId LegendComponentId { get; }
    public ElementId OwnerViewId       { get; }
    public string ViewName             { get; }
    public string CategoryName         { get; }
    public string FamilyName           { get; }
    public string TypeName             { get; }
    public string TypeMark             { get; }
    public OrphanStatus Status         { get; }
    public LegendCatBucket Bucket      { get; }

    /// <summary>
    /// Maps each status to display text; any other enum value shows as Unknown.
    /// </summary>
    public string StatusText => Status switch
    {
        OrphanStatus.TypeDeleted   => "Type deleted",
        OrphanStatus.NoInstance    => "No instance in project",
        OrphanStatus.TypeMarkEmpty => "Type Mark empty",
        _                          => "Unknown",
    };

    public OrphanLegendItem(Element legend, string viewName, OrphanStatus status, ElementType et)
    {
        LegendComponentId = legend.Id;
        OwnerViewId       = legend.OwnerViewId;
        ViewName          = viewName;
        Status            = status;

        // A null type still yields a row, with placeholder names, an empty Type Mark and the Other
        // bucket.
        if (et != null)
        {
            CategoryName = et.Category?.Name ?? "N/A";
            FamilyName   = et.FamilyName;
            TypeName     = et.Name;
            // Empty string when the type has no Type Mark parameter or its value is null.
            TypeMark     = et.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? string.Empty;
            Bucket       = BucketOf(et.Category);
        }
        else
        {
            CategoryName = "N/A";
            FamilyName   = "(deleted type)";
            TypeName     = "—";
            TypeMark     = string.Empty;
            Bucket       = LegendCatBucket.Other;
        }
    }

    private static LegendCatBucket BucketOf(Category cat)
    {
        if (cat == null) return LegendCatBucket.Other;
        // The category id's numeric value is cast to BuiltInCategory, and doors and windows share
        // one bucket; any unlisted value falls to Other.
        return (BuiltInCategory)cat.Id.Value switch
        {
            BuiltInCategory.OST_StructuralColumns => LegendCatBucket.Column,
            BuiltInCategory.OST_StructuralFraming => LegendCatBucket.Beam,
            BuiltInCategory.OST_Walls            => LegendCatBucket.Wall,
            BuiltInCategory.OST_Doors            => LegendCatBucket.DoorWindow,
            BuiltInCategory.OST_Windows          => LegendCatBucket.DoorWindow,
            BuiltInCategory.OST_StructuralFoundation => LegendCatBucket.Foundation,
            _                                    => LegendCatBucket.Other,
        };
    }
}

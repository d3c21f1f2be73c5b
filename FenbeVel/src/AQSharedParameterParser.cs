/*
 * Turns a shared parameter definition file into list rows plus a group filter list. Each
 * definition in each group becomes one row. The optional checker receives the definition's name
 * and GUID and returns a status text for parameters that already exist, or null for new ones.
 * Group names are gathered once each, sorted and returned all checked.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel;

public static class AQSharedParameterParser
{
    public static (ObservableCollection<SharedParameterItemModel> items, ObservableCollection<SpGroupFilterModel> groups) ParseDefinitionFile(
        DefinitionFile defFile,
        System.Func<string, System.Guid, string?>? existingChecker = null,
        bool selectAll = true)
    {
        var items = new ObservableCollection<SharedParameterItemModel>();
        var groupNames = new System.Collections.Generic.List<string>();

        foreach (DefinitionGroup dg in defFile.Groups)
        {
            if (!groupNames.Contains(dg.Name)) groupNames.Add(dg.Name);
            foreach (ExternalDefinition ed in dg.Definitions)
            {
                var existingStatus = existingChecker?.Invoke(ed.Name, ed.GUID);
                var isExisting = existingStatus != null;
                // Existing parameters keep the checker's text as status, cannot be applied and
                // start unselected. New ones read "Ready to Add" and follow selectAll. Type
                // binding and the "Data" group are fixed defaults here.
                items.Add(new SharedParameterItemModel
                {
                    ParameterName = ed.Name,
                    SpFileGroup = dg.Name,
                    Guid = ed.GUID,
                    DataType = AQSharedParameterUtils.GetDataTypeLabel(ed),
                    DataTypeId = AQSharedParameterUtils.GetDataTypeId(ed),
                    IsInstance = false,
                    GroupName = "Data",
                    Status = isExisting ? existingStatus! : "Ready to Add",
                    CanApply = !isExisting,
                    IsSelected = isExisting ? false : selectAll
                });
            }
        }

        groupNames.Sort();
        var groups = new ObservableCollection<SpGroupFilterModel>(
            groupNames.Select(n => new SpGroupFilterModel { GroupName = n, IsChecked = true }));

        return (items, groups);
    }
}

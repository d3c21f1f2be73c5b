/*
 * Checks copying material values from a source door to a target door. The checked source parameter
 * names are paired by position with target names. Each value is written to the target's instance
 * parameter or to its type's parameter, and pairs that cannot be copied are skipped. After a copy,
 * the view model's refresh updates the target rows and raises PropertyChanged.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class MatchMaterialTests
{
    private static (Document doc, FamilyInstance source, FamilyInstance target, Material oak, Material steel) Doors()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material oak = MaterialDoorModel.Mat(doc, "Oak"), steel = MaterialDoorModel.Mat(doc, "Steel");
        FamilySymbol targetType = doc.Add(new FamilySymbol { Name = "D2", Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Doors) });
        // Door Panel lives on the target's type, with no material set.
        MaterialDoorModel.MaterialParam(targetType, "Door Panel", ElementId.InvalidElementId);
        FamilyInstance source = doc.Add(new FamilyInstance { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Doors) });
        MaterialDoorModel.MaterialParam(source, "Frame Material", oak.Id);
        MaterialDoorModel.MaterialParam(source, "Panel Material", steel.Id);
        FamilyInstance target = doc.Add(new FamilyInstance { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Doors), TypeId = targetType.Id });
        // Door Frame lives on the target instance itself.
        MaterialDoorModel.MaterialParam(target, "Door Frame", ElementId.InvalidElementId);
        t.Commit();
        return (doc, source, target, oak, steel);
    }

    [Fact]
    public void CheckedSourceMaterialsGoToTheTargetParametersPairedByPosition()
    {
        var (doc, source, target, oak, steel) = Doors();

        Assert.Equal(new[] { "Frame Material", "Panel Material" }, MatchMaterialEngine.GetMaterialParameters(source).Select(p => p.Name));
        // Pairs go by position: Frame Material to Door Frame, Panel Material to Door Panel.
        int updated = MatchMaterialEngine.ApplyMatch(source, new List<string> { "Frame Material", "Panel Material" },
            new List<Element> { target }, new List<string> { "Door Frame", "Door Panel" });

        // The count is of updated target elements, and there is one target.
        Assert.Equal(1, updated);
        Assert.Equal(oak.Id, target.LookupParameter("Door Frame").AsElementId());
        // A type parameter is reached through the target's type.
        Assert.Equal(steel.Id, doc.GetElement(target.GetTypeId()).LookupParameter("Door Panel").AsElementId());
    }

    [Fact]
    public void UnpairedNamesAnEmptySourceAndReadOnlyTargetsChangeNothing()
    {
        var (doc, source, target, _, _) = Doors();
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            // A source parameter that holds no material.
            MaterialDoorModel.MaterialParam(source, "Glass Material", ElementId.InvalidElementId);
            // Made read-only so that writing to it fails.
            target.LookupParameter("Door Frame").IsReadOnly = true;
            t.Commit();
        }

        // Two source names against one target name change nothing.
        Assert.Equal(0, MatchMaterialEngine.ApplyMatch(source, new List<string> { "Frame Material", "Panel Material" },
            new List<Element> { target }, new List<string> { "Door Frame" }));
        // Glass Material has no value, and Door Frame is read-only, so both pairs are skipped.
        Assert.Equal(0, MatchMaterialEngine.ApplyMatch(source, new List<string> { "Glass Material", "Frame Material" },
            new List<Element> { target }, new List<string> { "Door Panel", "Door Frame" }));
        Assert.Equal(ElementId.InvalidElementId, doc.GetElement(target.GetTypeId()).LookupParameter("Door Panel").AsElementId());
    }

    [Fact]
    public void AfterApplyTheTargetRowsShowTheirNewMaterial()
    {
        var (_, source, target, oak, _) = Doors();
        // The first source row is Frame Material, which holds oak.
        MaterialParamItem sourceRow = MatchMaterialEngine.GetMaterialParameters(source).First();
        MaterialParamItem targetRow = MatchMaterialEngine.GetMaterialParameters(target).First(p => p.Name == "Door Frame");
        // The row collections are written straight into the view model's private fields.
        var vm = BareViewModel.Create<MatchMaterialViewModel>(
            ("_sourceParams", new ObservableCollection<MaterialParamItem> { sourceRow }),
            ("_targetParams", new ObservableCollection<MaterialParamItem> { targetRow }));
        var changed = new List<string>();
        targetRow.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // A parameter with no material shows "<None>".
        Assert.Equal("<None>", targetRow.MaterialName);

        MatchMaterialEngine.ApplyMatch(source, new List<string> { "Frame Material" }, new List<Element> { target }, new List<string> { "Door Frame" });
        // The refresh reads the values again and raises MaterialName changes on the rows.
        BareViewModel.Call(vm, "RefreshUIValues");

        Assert.Equal(oak.Name, targetRow.MaterialName);
        Assert.Contains(nameof(MaterialParamItem.MaterialName), changed);
    }
}

/*
 * Checks the keep-level command, which moves doors and windows onto a chosen level and changes
 * their sill so the opening stays at the same height. Run fills the selection, sets the target
 * level and calls Execute. It then runs the pending external event against a UI application
 * wrapping the document. The status text reports how many elements were updated and how many
 * failed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel.Tests;

public class KeepLevelTests
{
    /// <summary>
    /// A negative sillMm adds no sill parameter, which produces an opening the command must count
    /// as an error.
    /// </summary>
    private static FamilyInstance Opening(Document doc, BuiltInCategory category, Level level, double sillMm)
    {
        var opening = doc.Add(new FamilyInstance { Category = MaterialDoorModel.Cat(category), LevelId = level.Id });
        // The test reads the level back through FAMILY_LEVEL_PARAM, so it is added here as an
        // element-id parameter.
        opening.AddParameter(new InternalDefinition { Name = "Level", BuiltInParameter = BuiltInParameter.FAMILY_LEVEL_PARAM }, StorageType.ElementId).Set(level.Id);
        if (sillMm >= 0)
            MaterialDoorModel.LengthMm(opening, "Sill Height", sillMm, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
        return opening;
    }

    private static KeepLevelViewModel Run(Document doc, Level target, params ElementId[] selection)
    {
        // The selection is written straight into the backing field of SelectedElementIds.
        var vm = BareViewModel.Create<KeepLevelViewModel>(("<SelectedElementIds>k__BackingField", selection.ToList()));
        vm.SelectedLevel = target;
        BareViewModel.Call(vm, "Execute");
        // Execute only queues the work; the model changes when the pending event runs here.
        ExternalEvent.RunPending(new UIApplication { ActiveUIDocument = new UIDocument(doc) });
        return vm;
    }

    [Fact]
    public void DoorsMoveToAnotherLevelKeepingTheirHeight()
    {
        var doc = new Document();
        Level ground, first;
        FamilyInstance door, window;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            ground = doc.Add(new Level { Name = "Ground", Elevation = 0 });
            // 3000 mm is stored in feet, 3000 / 304.8 ≈ 9.84.
            first = doc.Add(new Level { Name = "First", Elevation = 3000 / 304.8 });
            door = Opening(doc, BuiltInCategory.OST_Doors, ground, 900);
            window = Opening(doc, BuiltInCategory.OST_Windows, first, 800);
            t.Commit();
        }

        KeepLevelViewModel vm = Run(doc, first, door.Id, window.Id);

        Assert.Equal(first.Id, door.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsElementId());
        // The door stays at 900 mm absolute height, so on a level 3000 mm higher its sill becomes
        // 900 − 3000 = −2100 mm.
        Assert.Equal(-2100, door.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).AsDouble() * 304.8, 6);
        // The window was already on First, so its sill stays 800, and it still counts toward 2/2
        // updated.
        Assert.Equal(800, window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).AsDouble() * 304.8, 6);
        Assert.Equal("Completed: 2/2 updated. Errors: 0.", vm.StatusText);
    }

    [Fact]
    public void AnOpeningWithoutASillOrALevelIsCountedAsAnError()
    {
        var doc = new Document();
        Level ground, first;
        FamilyInstance noSill, noLevel;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            ground = doc.Add(new Level { Name = "Ground", Elevation = 0 });
            first = doc.Add(new Level { Name = "First", Elevation = 10 });
            noSill = Opening(doc, BuiltInCategory.OST_Doors, ground, -1);
            // This door has neither a LevelId nor a level parameter.
            noLevel = doc.Add(new FamilyInstance { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Doors) });
            t.Commit();
        }

        KeepLevelViewModel vm = Run(doc, first, noSill.Id, noLevel.Id);

        // A failed opening keeps its original level.
        Assert.Equal(ground.Id, noSill.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsElementId());
        Assert.Equal("Completed: 0/2 updated. Errors: 2.", vm.StatusText);
    }
}

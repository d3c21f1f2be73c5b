/*
 * Checks that the sweep tool's view model moves wall sweeps to a chosen level while keeping their
 * height, can add a manual offset, and reports how many selected ids it updated. Its work runs
 * once the shared action queue is drained.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

/// <summary>Drains the shared Revit action queue, so it runs apart from other tests that use it.</summary>
[Collection("Revit action queue")]
public class SweepToolsTests
{
    /// <summary>
    /// Adds a wall sweep with Level and Offset From Level parameters; the offset is given in
    /// millimetres and stored in feet.
    /// </summary>
    private static WallSweep Sweep(Document doc, Level level, double offsetMm)
    {
        var sweep = doc.Add(new WallSweep());
        sweep.AddParameter(new InternalDefinition { Name = "Level", BuiltInParameter = BuiltInParameter.SWEEP_LEVEL }, StorageType.ElementId).Set(level.Id);
        sweep.AddParameter(new InternalDefinition { Name = "Offset From Level", BuiltInParameter = BuiltInParameter.SWEEP_OFFSET_VALUE }, StorageType.Double).Set(offsetMm / 304.8);
        return sweep;
    }

    [Fact]
    public void SweepToolsMovesWallSweepsToTheTargetLevelKeepingTheirHeight()
    {
        var doc = new Document();
        var (low, high, moved, stays) = InTransaction(doc, () =>
        {
            Level l3000 = doc.Add(new Level { Name = "3000", Elevation = 3000 / 304.8 });
            Level l3200 = doc.Add(new Level { Name = "3200", Elevation = 3200 / 304.8 });
            return (l3000, l3200, Sweep(doc, l3000, 500), Sweep(doc, l3200, 100));
        });
        // Sets private fields and the auto-property backing field directly; id 42 is not in the
        // document.
        var vm = Bare<SweepToolsViewModel>(("_selectedLevel", high),
            ("<SelectedElementIds>k__BackingField", new List<ElementId> { moved.Id, stays.Id, new ElementId(42) }));

        // Execute queues the work. The next line drains the shared queue against this document,
        // and the changes are checked after that.
        Call(vm, "Execute");
        AQRevitActionQueue.Shared.Execute(new UIApplication { ActiveUIDocument = new UIDocument(doc) });

        Assert.Equal(high.Id, moved.get_Parameter(BuiltInParameter.SWEEP_LEVEL).AsElementId());
        // The moved sweep sat at 3000 + 500 = 3500 mm; on the 3200 level, that height needs an
        // offset of 300.
        Assert.Equal(300, moved.get_Parameter(BuiltInParameter.SWEEP_OFFSET_VALUE).AsDouble() * 304.8, 6);
        // Already on the target level, this sweep keeps its 100 mm.
        Assert.Equal(100, stays.get_Parameter(BuiltInParameter.SWEEP_OFFSET_VALUE).AsDouble() * 304.8, 6);
        // Two real sweeps update, and the unknown id 42 counts as the one error.
        Assert.Equal("Completed: 2/3 updated. Errors: 1.", vm.StatusText);
        Assert.False(vm.IsLoading);
    }

    [Fact]
    public void SweepToolsAddsTheManualOffsetEvenOnTheSameLevel()
    {
        var doc = new Document();
        var (level, sweep) = InTransaction(doc, () =>
        {
            Level l = doc.Add(new Level { Name = "3000", Elevation = 3000 / 304.8 });
            return (l, Sweep(doc, l, 500));
        });
        // The level is the same, so only the manual −200 mm applies: 500 − 200 = 300.
        var vm = Bare<SweepToolsViewModel>(("_selectedLevel", level), ("_useManualOffset", true), ("_manualOffsetMm", -200.0),
            ("<SelectedElementIds>k__BackingField", new List<ElementId> { sweep.Id }));

        Call(vm, "Execute");
        AQRevitActionQueue.Shared.Execute(new UIApplication { ActiveUIDocument = new UIDocument(doc) });

        Assert.Equal(300, sweep.get_Parameter(BuiltInParameter.SWEEP_OFFSET_VALUE).AsDouble() * 304.8, 6);
    }
}

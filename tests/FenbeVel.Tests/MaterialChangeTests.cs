using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class MaterialChangeTests
{
    private static MaterialChangeViewModel Vm(Document doc, Material source, ElementId target) =>
        BareViewModel.Create<MaterialChangeViewModel>(
            ("_doc", doc),
            ("_selectedSourceMaterial", new MaterialItem { Id = source.Id, Name = source.Name }),
            ("_selectedTargetMaterial", new MaterialItem { Id = target, Name = "target" }));

    private static MaterialElementItem Scan(MaterialChangeViewModel vm, Element e, ElementId source) =>
        (MaterialElementItem)BareViewModel.Call(vm, "ScanElementForMaterial", e, source, new Dictionary<ElementId, Element>());

    private static bool Replace(MaterialChangeViewModel vm, Document doc, MaterialElementItem item)
    {
        using var t = new Transaction(doc, "Replace");
        t.Start();
        bool replaced = (bool)BareViewModel.Call(vm, "ReplaceInItem", doc, item, new HashSet<ElementId>(), new HashSet<string>());
        t.Commit();
        return replaced;
    }

    [Fact]
    public void ASourceMaterialIsReplacedInParametersAndLayers()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material brick = MaterialDoorModel.Mat(doc, "Brick"), stone = MaterialDoorModel.Mat(doc, "Stone");
        WallType type = doc.Add(new WallType { Name = "Facade", Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
        type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
        {
            new CompoundStructureLayer(0.1, MaterialFunctionAssignment.Finish1, brick.Id),
            new CompoundStructureLayer(0.6, MaterialFunctionAssignment.Structure, stone.Id),
        }));
        Parameter typeFinish = MaterialDoorModel.MaterialParam(type, "Finish", brick.Id);
        Wall wall = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls), TypeId = type.Id });
        Parameter cladding = MaterialDoorModel.MaterialParam(wall, "Cladding", brick.Id);
        t.Commit();
        var vm = Vm(doc, brick, stone.Id);

        MaterialElementItem item = Scan(vm, wall, brick.Id);
        Assert.Equal(2, item.MatchedParameters.Count);
        Assert.True(item.MatchedInCompoundStructure);
        Assert.Equal("Ready", item.Status);

        Assert.True(Replace(vm, doc, item));
        Assert.Equal(stone.Id, cladding.AsElementId());
        Assert.Equal(stone.Id, typeFinish.AsElementId());
        Assert.All(type.GetCompoundStructure().GetLayers(), l => Assert.Equal(stone.Id, l.MaterialId));
    }

    [Fact]
    public void PaintOfTheSourceIsRemovedWhenTheTargetIsByCategory()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material plaster = MaterialDoorModel.Mat(doc, "Plaster");
        Wall wall = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
        PlanarFace face = MaterialDoorModel.OneFace(wall);
        doc.Paint(wall.Id, face, plaster.Id);
        t.Commit();
        var vm = Vm(doc, plaster, ElementId.InvalidElementId);

        MaterialElementItem item = Scan(vm, wall, plaster.Id);
        Assert.True(item.MatchedInPaint);
        Assert.Equal("Painted Face (Ready)", item.Status);

        Assert.True(Replace(vm, doc, item));
        Assert.False(doc.IsPainted(wall.Id, face));
    }

    [Fact]
    public void AReadOnlyMatchIsNotListedAndAnotherMaterialIsNoMatch()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material brick = MaterialDoorModel.Mat(doc, "Brick"), glass = MaterialDoorModel.Mat(doc, "Glass");
        Wall locked = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
        MaterialDoorModel.MaterialParam(locked, "Cladding", brick.Id).IsReadOnly = true;
        Wall other = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
        MaterialDoorModel.MaterialParam(other, "Cladding", glass.Id);
        t.Commit();
        var vm = Vm(doc, brick, glass.Id);

        Assert.Null(Scan(vm, locked, brick.Id));
        Assert.Null(Scan(vm, other, brick.Id));
    }

    [Fact]
    public void PickingAFaceOfAnElementWithoutMaterialsShowsByCategory()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material paint = MaterialDoorModel.Mat(doc, "Blue Paint");
        Wall bare = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
        PlanarFace bareFace = MaterialDoorModel.OneFace(bare);
        Wall painted = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
        PlanarFace paintedFace = MaterialDoorModel.OneFace(painted);
        doc.Paint(painted.Id, paintedFace, paint.Id);
        t.Commit();
        var vm = Vm(doc, paint, ElementId.InvalidElementId);

        BareViewModel.Call(vm, "ReadPickedMaterial", bareFace.Reference);
        Assert.Equal("<By Category>", vm.PickedMaterialName);
        BareViewModel.Call(vm, "ReadPickedMaterial", paintedFace.Reference);
        Assert.Equal("Blue Paint", vm.PickedMaterialName);
    }
}

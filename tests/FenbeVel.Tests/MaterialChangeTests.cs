using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class MaterialChangeTests
{
    private static MaterialChangeViewModel Vm(Document doc, Material source, ElementId target) =>
        Issue9Vm.Create<MaterialChangeViewModel>(
            ("_doc", doc),
            ("_selectedSourceMaterial", new MaterialItem { Id = source.Id, Name = source.Name }),
            ("_selectedTargetMaterial", new MaterialItem { Id = target, Name = "target" }));

    private static MaterialElementItem Scan(MaterialChangeViewModel vm, Element e, ElementId source) =>
        (MaterialElementItem)Issue9Vm.Call(vm, "ScanElementForMaterial", e, source, new Dictionary<ElementId, Element>());

    private static bool Replace(MaterialChangeViewModel vm, Document doc, MaterialElementItem item)
    {
        using var t = new Transaction(doc, "Replace");
        t.Start();
        bool replaced = (bool)Issue9Vm.Call(vm, "ReplaceInItem", doc, item, new HashSet<ElementId>(), new HashSet<string>());
        t.Commit();
        return replaced;
    }

    [Fact]
    public void ASourceMaterialIsReplacedInParametersAndLayers()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material brick = Issue9Model.Mat(doc, "Brick"), stone = Issue9Model.Mat(doc, "Stone");
        WallType type = doc.Add(new WallType { Name = "Facade", Category = Issue9Model.Cat(BuiltInCategory.OST_Walls) });
        type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
        {
            new CompoundStructureLayer(0.1, MaterialFunctionAssignment.Finish1, brick.Id),
            new CompoundStructureLayer(0.6, MaterialFunctionAssignment.Structure, stone.Id),
        }));
        Parameter typeFinish = Issue9Model.MaterialParam(type, "Finish", brick.Id);
        Wall wall = doc.Add(new Wall { Category = Issue9Model.Cat(BuiltInCategory.OST_Walls), TypeId = type.Id });
        Parameter cladding = Issue9Model.MaterialParam(wall, "Cladding", brick.Id);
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
        Material plaster = Issue9Model.Mat(doc, "Plaster");
        Wall wall = doc.Add(new Wall { Category = Issue9Model.Cat(BuiltInCategory.OST_Walls) });
        PlanarFace face = Issue9Model.OneFace(wall);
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
        Material brick = Issue9Model.Mat(doc, "Brick"), glass = Issue9Model.Mat(doc, "Glass");
        Wall locked = doc.Add(new Wall { Category = Issue9Model.Cat(BuiltInCategory.OST_Walls) });
        Issue9Model.MaterialParam(locked, "Cladding", brick.Id).IsReadOnly = true;
        Wall other = doc.Add(new Wall { Category = Issue9Model.Cat(BuiltInCategory.OST_Walls) });
        Issue9Model.MaterialParam(other, "Cladding", glass.Id);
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
        Material paint = Issue9Model.Mat(doc, "Blue Paint");
        Wall bare = doc.Add(new Wall { Category = Issue9Model.Cat(BuiltInCategory.OST_Walls) });
        PlanarFace bareFace = Issue9Model.OneFace(bare);
        Wall painted = doc.Add(new Wall { Category = Issue9Model.Cat(BuiltInCategory.OST_Walls) });
        PlanarFace paintedFace = Issue9Model.OneFace(painted);
        doc.Paint(painted.Id, paintedFace, paint.Id);
        t.Commit();
        var vm = Vm(doc, paint, ElementId.InvalidElementId);

        Issue9Vm.Call(vm, "ReadPickedMaterial", bareFace.Reference);
        Assert.Equal("<By Category>", vm.PickedMaterialName);
        Issue9Vm.Call(vm, "ReadPickedMaterial", paintedFace.Reference);
        Assert.Equal("Blue Paint", vm.PickedMaterialName);
    }
}

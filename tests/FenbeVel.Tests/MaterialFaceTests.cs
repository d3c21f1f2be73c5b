using System.Globalization;
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class MaterialFaceTests
{
    private static ElementId FaceMaterial(Document doc, ElementId host, Face face, Element elem) =>
        (ElementId)BareViewModel.CallStatic(typeof(MaterialFaceModel), "FaceMaterialId", doc, host, face, elem);

    [Fact]
    public void APickedFaceShowsItsMaterialAndThenThePaintedOne()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material concrete = MaterialDoorModel.Mat(doc, "Concrete"), paint = MaterialDoorModel.Mat(doc, "Red Paint");
        Wall wall = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
        PlanarFace face = MaterialDoorModel.OneFace(wall, concrete.Id);

        var (hostId, picked) = ((ElementId, Face))BareViewModel.CallStatic(typeof(MaterialFaceModel), "ResolveFace", doc, wall, face.Reference, null);
        Assert.Equal(wall.Id, hostId);
        Assert.Same(face, picked);
        Assert.Equal(concrete.Id, FaceMaterial(doc, hostId, picked, wall));

        doc.Paint(hostId, picked, paint.Id);
        Assert.Equal(paint.Id, FaceMaterial(doc, hostId, picked, wall));
        t.Commit();
    }

    [Fact]
    public void AFaceWithoutMaterialFallsBackToTheCategoryAndAWholeElementPickGivesNoFace()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material byCategory = MaterialDoorModel.Mat(doc, "Default Wall");
        var category = new Category(new ElementId(-2000011), "Walls") { Material = byCategory };
        Wall wall = doc.Add(new Wall { Category = category });
        PlanarFace face = MaterialDoorModel.OneFace(wall);
        t.Commit();

        Assert.Equal(byCategory.Id, FaceMaterial(doc, wall.Id, face, wall));
        var (hostId, picked) = ((ElementId, Face))BareViewModel.CallStatic(typeof(MaterialFaceModel), "ResolveFace", doc, wall, new Reference(wall), null);
        Assert.Equal(ElementId.InvalidElementId, hostId);
        Assert.Null(picked);
    }

    [Fact]
    public void ParameterNumbersAreShownAsTheyAreParsedWhateverTheCulture()
    {
        CultureInfo before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
        try
        {
            var doc = new Document();
            using var t = new Transaction(doc, "Model");
            t.Start();
            Material glass = MaterialDoorModel.Mat(doc, "Glass");
            Parameter thickness = MaterialDoorModel.LengthMm(glass, "Thickness", 2.5);
            var vm = BareViewModel.Create<MaterialFaceModel>();

            string shown = (string)BareViewModel.Call(vm, "GetParameterValueString", thickness);
            Assert.Equal("2.5", shown);
            BareViewModel.Call(vm, "SetParameterValue", thickness, "4.25");
            Assert.Equal(4.25, thickness.AsDouble() * 304.8, 6);
            BareViewModel.Call(vm, "SetParameterValue", thickness, shown);
            Assert.Equal(2.5, thickness.AsDouble() * 304.8, 6);
            t.Commit();
        }
        finally
        {
            CultureInfo.CurrentCulture = before;
        }
    }

    [Fact]
    public void NewMaterialNamesSkipTakenSuffixesIgnoringCase()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        MaterialDoorModel.Mat(doc, "Steel");
        MaterialDoorModel.Mat(doc, "steel 2");
        t.Commit();

        Assert.Equal("Steel 3", MaterialFaceEngine.GetUniqueName(doc, "Steel"));
        Assert.Equal("Glass", MaterialFaceEngine.GetUniqueName(doc, "Glass"));
    }
}

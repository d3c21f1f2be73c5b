/*
 * Tests RGBMaterialEngine on materials made by MaterialDoorModel.Mat. It checks that each chosen
 * material gets its own shading colour, that a fixed colour reaches only the targets that are
 * switched on, and that used materials are counted per element for the checked categories only.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class RGBMaterialTests
{
    [Fact]
    public void EachChosenMaterialGetsItsOwnShadingColour()
    {
        var doc = new Document();
        var ids = new List<ElementId>();
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            foreach (string name in new[] { "C", "A", "B" })
            {
                Material m = MaterialDoorModel.Mat(doc, name);
                m.UseRenderAppearanceForShading = true;
                ids.Add(m.Id);
            }
            // A wall id is mixed in among the material ids, yet the summary reports 3 updated and
            // 0 skipped, so the non-material id is left out of the counts.
            ids.Add(doc.Add(new Wall()).Id);
            t.Commit();
        }

        RGBMaterialResult result = RGBMaterialEngine.ApplyUniqueMaterialColors(doc, ids, RGBMaterialUniqueColorMode.RandomColors, true, false, false, 0, 0, 0);

        Assert.Equal("Updated 3, skipped 0, failed 0.", result.Summary);
        var materials = ids.Take(3).Select(id => (Material)doc.GetElement(id)).ToList();
        Assert.Equal(3, materials.Select(m => (m.Color.Red, m.Color.Green, m.Color.Blue)).Distinct().Count());
        Material first = materials.Single(m => m.Name == "A");
        // Material "A" was created second but must get exactly (184, 70, 70), so the colour each
        // material receives in this mode is reproducible.
        Assert.Equal((184, 70, 70), (first.Color.Red, first.Color.Green, first.Color.Blue));
        // Render appearance is turned off for shading, so the new colour is what shows.
        Assert.All(materials, m => Assert.False(m.UseRenderAppearanceForShading));
    }

    [Fact]
    public void AFixedColourGoesOnlyToTheChosenTargetsAndNoTargetChangesNothing()
    {
        var doc = new Document();
        Material m;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            m = MaterialDoorModel.Mat(doc, "Tile");
            t.Commit();
        }

        // With all three target flags off, nothing is updated.
        Assert.Equal(0, RGBMaterialEngine.ApplyMaterialColors(doc, new[] { m.Id }, false, false, false, 1, 2, 3).Updated);
        // Only the third target is on, so only the surface background colour becomes (1, 2, 3);
        // the shading red of 127 and the foreground blue of 0 stay as they were.
        RGBMaterialResult result = RGBMaterialEngine.ApplyMaterialColors(doc, new[] { m.Id }, false, false, true, 1, 2, 3);

        Assert.Equal(1, result.Updated);
        Assert.Equal((1, 2, 3), (m.SurfaceBackgroundPatternColor.Red, m.SurfaceBackgroundPatternColor.Green, m.SurfaceBackgroundPatternColor.Blue));
        Assert.Equal(127, m.Color.Red);
        Assert.Equal(0, m.SurfaceForegroundPatternColor.Blue);
    }

    [Fact]
    public void UsedMaterialsAreCountedPerCheckedCategory()
    {
        var doc = new Document();
        Material brick, paint, oak;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            brick = MaterialDoorModel.Mat(doc, "Brick"); paint = MaterialDoorModel.Mat(doc, "Paint"); oak = MaterialDoorModel.Mat(doc, "Oak");
            // Both walls carry brick, and only the first also has a face painted with paint.
            for (int i = 0; i < 2; i++)
            {
                Wall wall = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
                PlanarFace face = MaterialDoorModel.OneFace(wall, brick.Id);
                if (i == 0) doc.Paint(wall.Id, face, paint.Id);
            }
            MaterialDoorModel.OneFace(doc.Add(new Floor { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Floors) }), oak.Id);
            t.Commit();
        }

        // Only the walls category is checked, so the oak used by the floor is not listed.
        IList<RGBMaterialInfo> used = RGBMaterialEngine.CollectUsedMaterials(doc, new HashSet<ElementId> { MaterialDoorModel.Cat(BuiltInCategory.OST_Walls).Id }, true, false, false);

        Assert.Equal(new[] { ("Brick", 2), ("Paint", 1) }, used.Select(u => (u.Name, u.ElementCount)));
        // The current colour text has the form "Sh: RGB(r, g, b)".
        Assert.Equal("Sh: RGB(127, 127, 127)", used[0].CurrentRgb);
        Assert.Empty(RGBMaterialEngine.CollectUsedMaterials(doc, new HashSet<ElementId>(), true, false, false));
    }
}

using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class PaintALLTests
{
    // The view model's static colour presets are WPF colours, which reflection would build first:
    // its members are reached through compiled accessors instead.
    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_doc")]
    private static extern ref Document DocOf(PaintALLViewModel vm);

    /// <summary>
    /// Palette has no setter reachable from here, so its backing field is written by name; giving
    /// the property an explicit field changes that name and breaks this accessor.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "<Palette>k__BackingField")]
    private static extern ref ObservableCollection<PaintMaterialEntry> PaletteOf(PaintALLViewModel vm);

    /// <summary>
    /// The extern signature must match the private method exactly, or the first call throws
    /// MissingMethodException.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "PaintAllFaces")]
    private static extern int PaintAllFaces(PaintALLViewModel vm, Element el, ElementId matId, bool skipPainted);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "ReplacePalette")]
    private static extern void ReplacePalette(PaintALLViewModel vm, List<ElementId> materialIds);

    private static PaintALLViewModel ViewModel(Document doc, ObservableCollection<PaintMaterialEntry> palette = null)
    {
        // No constructor runs, so only the document and palette set below exist; the methods under
        // test must not rely on any other field.
        var vm = (PaintALLViewModel)RuntimeHelpers.GetUninitializedObject(typeof(PaintALLViewModel));
        DocOf(vm) = doc;
        PaletteOf(vm) = palette;
        return vm;
    }

    private static List<XYZ> AlongZ(params double[] z) => z.Select(v => new XYZ(0, 0, v)).ToList();

    [Fact]
    public void PaletteIndicesFromASequentialPatternPaintTheSelection()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material red = MaterialDoorModel.Mat(doc, "Red"), blue = MaterialDoorModel.Mat(doc, "Blue");
        var walls = new List<Wall>();
        var faces = new List<PlanarFace>();
        // Walls are added from the top down, so list order is the reverse of height order and the
        // pattern has to follow position.
        for (int i = 3; i >= 0; i--)
        {
            Wall wall = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls), BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, i), Max = new XYZ(1, 1, i + 1) } });
            walls.Add(wall);
            faces.Add(MaterialDoorModel.OneFace(wall));
        }
        var palette = new List<ElementId> { red.Id, blue.Id };

        var centroids = walls.Select(w => AQPaintPatternEngine.GetCentroid(w.get_BoundingBox(null))).ToList();
        int[] indices = AQPaintPatternEngine.AssignMaterials(centroids, new PaintPatternOptions { Mode = PaintPatternMode.Sequential, Axis = PaintPatternAxis.Z }, palette.Count);
        // Sequential along Z counts from the lowest wall: the walls at z = 3, 2, 1, 0 take 3 % 2,
        // 2 % 2, 1 % 2, 0 % 2, that is 1, 0, 1, 0.
        Assert.Equal(new[] { 1, 0, 1, 0 }, indices);

        PaintALLViewModel vm = ViewModel(doc);
        for (int i = 0; i < walls.Count; i++)
            Assert.Equal(1, PaintAllFaces(vm, walls[i], palette[indices[i]], false));
        Assert.Equal(new[] { blue.Id, red.Id, blue.Id, red.Id }, walls.Select((w, i) => doc.GetPaintedMaterial(w.Id, faces[i])));
        // With skipPainted set, the face painted blue above is left alone and nothing is counted.
        Assert.Equal(0, PaintAllFaces(vm, walls[0], red.Id, true));
        Assert.Equal(blue.Id, doc.GetPaintedMaterial(walls[0].Id, faces[0]));
        t.Commit();
    }

    [Fact]
    public void StripesGradientsAndTheSineWavePickTheirBands()
    {
        var four = AlongZ(0, 1, 2, 3);
        // A stripe width of 2 groups z = 0, 1 into band 0 and z = 2, 3 into band 1.
        Assert.Equal(new[] { 0, 0, 1, 1 }, AQPaintPatternEngine.AssignMaterials(four,
            new PaintPatternOptions { Mode = PaintPatternMode.Sequential, StripeWidth = 2 }, 2));
        // Positions are normalised to 0, 1/3, 2/3, 1; those under the 0.5 break take band 0.
        Assert.Equal(new[] { 0, 0, 1, 1 }, AQPaintPatternEngine.AssignMaterials(four,
            new PaintPatternOptions { Mode = PaintPatternMode.Gradient }, 2, new[] { 0.5 }));
        Assert.Equal(new[] { 1, 1, 0, 0 }, AQPaintPatternEngine.AssignMaterials(four,
            new PaintPatternOptions { Mode = PaintPatternMode.Gradient, SortAscending = false }, 2, new[] { 0.5 }));
        // A quarter wave is the crest and three quarters the trough of the sine.
        Assert.Equal(new[] { 1, 1, 0 }, AQPaintPatternEngine.AssignMaterials(AlongZ(0, 1, 3),
            new PaintPatternOptions { Mode = PaintPatternMode.Wavelength, WavelengthFeet = 4 }, 2));
        // An element on one attractor takes the top band, whatever a second attractor half a wave away gives.
        Assert.Equal(new[] { 3 }, AQPaintPatternEngine.AssignMaterials(AlongZ(0),
            new PaintPatternOptions { Mode = PaintPatternMode.Attractor, WavelengthFeet = 8, UseFalloff = false, Attractors = { new XYZ(0, 0, 0), new XYZ(0, 0, 4) } }, 4));
        // With no materials there is nothing to choose from, and the result is empty rather than a
        // division by zero.
        Assert.Empty(AQPaintPatternEngine.AssignMaterials(four, new PaintPatternOptions(), 0));
    }

    [Fact]
    public void FalloffAndNoiseStayWithinTheirRanges()
    {
        // Full weight at distance 0, half at 15, none at 40; a third argument of 0 gives 1 at any
        // distance.
        Assert.Equal(0.5, AQPaintPatternEngine.ComputeFalloffFactor(15, 10, 3), 9);
        Assert.Equal(1.0, AQPaintPatternEngine.ComputeFalloffFactor(0, 10, 3), 9);
        Assert.Equal(0.0, AQPaintPatternEngine.ComputeFalloffFactor(40, 10, 3), 9);
        Assert.Equal(1.0, AQPaintPatternEngine.ComputeFalloffFactor(40, 10, 0), 9);
        // The hash is repeatable for the same cell and seed, stays within [0, 1] and changes with
        // the seed.
        double h = AQNoise.Hash2D(3, 7, 42);
        Assert.Equal(h, AQNoise.Hash2D(3, 7, 42));
        Assert.InRange(h, 0, 1);
        Assert.NotEqual(h, AQNoise.Hash2D(3, 7, 43));
    }

    [Fact]
    public void VariantCodesNamesAndLightnessSteps()
    {
        // The code is upper-cased and stripped of non-alphanumerics, "ABC12X", and here cut to
        // four characters.
        Assert.Equal("ABC1", AQMaterialCreatorEngine.SanitizeCode("ab-c12x"));
        // The number is padded to two digits and spaces in the name become underscores.
        Assert.Equal("P05_Red_Paint", AQMaterialCreatorEngine.BuildVariantName("p", 5, "Red Paint"));
        // A code that sanitises to nothing falls back to "MAT", and a null name to "Paint".
        Assert.Equal("MAT01_Paint", AQMaterialCreatorEngine.BuildVariantName("--", 1, null));
        // Grey 128 has lightness 0.502; a 0.4 spread gives 0.302 and 0.702, that is 77 and 179,
        // darker first by default.
        Assert.Equal(new[] { 77, 128, 179 }, AQMaterialCreatorEngine.GenerateLightnessVariants(128, 128, 128, 3, 0.4).Select(c => (int)c.r));
        Assert.Equal(new[] { 179, 128, 77 }, AQMaterialCreatorEngine.GenerateLightnessVariants(128, 128, 128, 3, 0.4, ColorVariationMode.LighterToDarker).Select(c => (int)c.r));
        var (h, s, l) = AQMaterialCreatorEngine.RgbToHsl(210, 110, 80);
        // For this colour the HSL round trip returns the same bytes.
        Assert.Equal(((byte)210, (byte)110, (byte)80), AQMaterialCreatorEngine.HslToRgb(h, s, l));
    }

    [Fact]
    public void CreatingAVariantReportsCreatedExistingUpdatedOrError()
    {
        var doc = new Document();
        // Without an open transaction the material cannot be written, so the result is an error.
        MaterialCreationResult outside = AQMaterialCreatorEngine.CreateOrUpdate(doc, "P01_Paint", 10, 20, 30);
        Assert.Equal(MaterialCreationStatus.Error, outside.Status);
        Assert.False(outside.IsSuccess);

        using var t = new Transaction(doc, "Variants");
        t.Start();
        MaterialCreationResult created = AQMaterialCreatorEngine.CreateOrUpdate(doc, "P01_Paint", 10, 20, 30);
        // The name matches case-insensitively, and the existing colour (red 10) is kept unless
        // overwriting is asked for.
        MaterialCreationResult kept = AQMaterialCreatorEngine.CreateOrUpdate(doc, "p01_paint", 90, 90, 90);
        Assert.Equal((MaterialCreationStatus.Created, MaterialCreationStatus.AlreadyExists), (created.Status, kept.Status));
        Assert.True(kept.IsSuccess);
        Assert.Equal(10, ((Material)doc.GetElement(created.MaterialId)).Color.Red);
        // Overwriting also sets the surface pattern colour, not only the shading colour.
        MaterialCreationResult updated = AQMaterialCreatorEngine.CreateOrUpdate(doc, "P01_Paint", 90, 90, 90, overwriteColor: true);
        Assert.Equal(MaterialCreationStatus.Updated, updated.Status);
        Assert.Equal(90, ((Material)doc.GetElement(created.MaterialId)).SurfaceForegroundPatternColor.Green);
        t.Commit();
    }

    [Fact]
    public void ThePaletteIsKeptWhenNoVariantWasCreated()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Material red = MaterialDoorModel.Mat(doc, "Red"), blue = MaterialDoorModel.Mat(doc, "Blue");
        t.Commit();
        var palette = new ObservableCollection<PaintMaterialEntry> { new PaintMaterialEntry { Material = red } };
        PaintALLViewModel vm = ViewModel(doc, palette);

        // An empty list leaves the current palette as it is.
        ReplacePalette(vm, new List<ElementId>());
        Assert.Equal(new[] { red.Id }, palette.Select(p => p.Material.Id));
        // The same collection instance is refilled, so bindings to it see the new material.
        ReplacePalette(vm, new List<ElementId> { blue.Id });
        Assert.Equal(new[] { blue.Id }, palette.Select(p => p.Material.Id));
    }
}

using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class ParameterWaveformTests
{
    private static readonly Category GenericModels = Category.GetCategory(null, BuiltInCategory.OST_GenericModel);

    /// <summary>A type with instances that each have a writable double parameter "Offset" shown in the unit given.</summary>
    private static (Document doc, FamilySymbol type, List<Element> instances) Model(int count, ForgeTypeId unit)
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        FamilySymbol type = doc.Add(new FamilySymbol { Name = "Panel", FamilyName = "Louver", Category = GenericModels });
        var instances = new List<Element>();
        for (int i = 0; i < count; i++)
        {
            var e = doc.Add(new FamilyInstance { Name = "Panel " + i, TypeId = type.Id, Category = GenericModels });
            // The parameter is stored in internal units and shown in the unit given.
            e.AddParameter(new InternalDefinition { Name = "Offset" }, StorageType.Double, unit).Set(0.0);
            instances.Add(e);
        }
        t.Commit();
        return (doc, type, instances);
    }

    private static double[] Values(List<Element> elements, ForgeTypeId unit) =>
        elements.Select(e => Math.Round(UnitUtils.ConvertFromInternalUnits(e.LookupParameter("Offset").AsDouble(), unit), 6)).ToArray();

    [Fact]
    public void AWaveformIsWrittenIntoTheParameterAcrossTheInstancesOfTheType()
    {
        var (doc, type, instances) = Model(3, UnitTypeId.Millimeters);
        // This instance has no Offset parameter, so the writer has to skip it.
        using (var t = new Transaction(doc, "Other")) { t.Start(); instances.Add(doc.Add(new FamilyInstance { TypeId = type.Id })); t.Commit(); }

        // The ramp spans all four instances: 100 + 900 · i / 3 gives 100, 400 and 700, and the
        // 1000 step falls on the skipped one.
        var (written, skipped) = ParameterWaveformViewModel.WriteWaveform(doc, instances, "Offset", "Linear (Ramp)", 100, 1000, 1, _ => { });

        Assert.Equal((3, 1), (written, skipped));
        Assert.Equal(new[] { 100.0, 400.0, 700.0 }, Values(instances.Take(3).ToList(), UnitTypeId.Millimeters));
        // The write closes its own transaction.
        Assert.False(doc.IsModifiable);
        var (names, rows) = ParameterWaveformViewModel.CollectRows(doc, type.Id, "Offset");
        Assert.Equal(new[] { "Offset" }, names);
        // The skipped instance has no Offset, and its row shows 0.
        Assert.Equal(new[] { 100.0, 400.0, 700.0, 0.0 }, rows.Select(r => r.CurrentValue));
    }

    [Fact]
    public void ParabolicWritesTheArchThePreviewShows()
    {
        var (doc, _, instances) = Model(5, UnitTypeId.Millimeters);

        ParameterWaveformViewModel.WriteWaveform(doc, instances, "Offset", "Parabolic (Curve)", 0, 100, 1, _ => { });

        // Five points at t = 0, 0.25, 0.5, 0.75, 1 under 4t(1 − t) give 0, 0.75, 1, 0.75, 0 of the
        // 100 range.
        Assert.Equal(new[] { 0.0, 75.0, 100.0, 75.0, 0.0 }, Values(instances, UnitTypeId.Millimeters));
    }

    [Fact]
    public void TheValueColumnShowsTheParameterInTheUnitApplyWrites()
    {
        var (doc, type, instances) = Model(3, UnitTypeId.SquareMeters);

        ParameterWaveformViewModel.WriteWaveform(doc, instances, "Offset", "Linear (Ramp)", 10, 20, 1, _ => { });

        // Values are converted with the parameter's own unit, here square metres, not millimetres.
        Assert.Equal(new[] { 10.0, 15.0, 20.0 }, Values(instances, UnitTypeId.SquareMeters));
        Assert.Equal(new[] { 10.0, 15.0, 20.0 }, ParameterWaveformViewModel.CollectRows(doc, type.Id, "Offset").Rows.Select(r => r.CurrentValue));
    }

    [Fact]
    public void CyclicWaveformsStartAndEndWhereTheirCommentsSay()
    {
        var (doc, _, instances) = Model(5, UnitTypeId.Millimeters);
        double[] Write(string waveform, double factor)
        {
            ParameterWaveformViewModel.WriteWaveform(doc, instances, "Offset", waveform, 100, 1000, factor, _ => { });
            return Values(instances, UnitTypeId.Millimeters);
        }

        // One cycle over five points: sin(2π · i / 4) is 0, 1, 0, −1, 0 about the middle value
        // 550, with amplitude 450.
        Assert.Equal(new[] { 550.0, 1000.0, 550.0, 100.0, 550.0 }, Write("Sine Wave", 1));
        Assert.Equal(new[] { 100.0, 550.0, 1000.0, 550.0, 100.0 }, Write("Triangle (Răng cưa)", 1));
        Assert.Equal(new[] { 1000.0, 1000.0, 100.0, 100.0, 1000.0 }, Write("Square (Nhị phân)", 1));
        // A factor of 3 gives three levels, 100, 550 and 1000.
        Assert.Equal(new[] { 100.0, 100.0, 550.0, 1000.0, 1000.0 }, Write("Staircase (Bậc Thang)", 3));
        Assert.All(Write("Random", 1), v => Assert.InRange(v, 100, 1000));
    }
}

/*
 * Tests QSTotalVolumeCmd.SumVolume, which adds up the computed-volume parameter of the given
 * element ids in cubic feet and reports how many ids were counted and how many were skipped.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

/// <summary>
/// The command shows its total through AQMessageBox, whose WPF fallback cannot load here, so the
/// tests call the sum that ExecuteCommand shows.
/// </summary>
public class QSTotalVolumeTests
{
    /// <summary>
    /// A shared definition bound to HOST_VOLUME_COMPUTED, attached to each test element with the
    /// storage type that case needs.
    /// </summary>
    private static readonly InternalDefinition Volume = new() { Name = "Volume", BuiltInParameter = BuiltInParameter.HOST_VOLUME_COMPUTED };

    [Fact]
    public void TotalVolumeSumsTheSelectedElementsInCubicMetres()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Wall wall = doc.Add(new Wall());
        wall.AddParameter(Volume, StorageType.Double).Set(100.0);
        Floor floor = doc.Add(new Floor());
        floor.AddParameter(Volume, StorageType.Double).Set(50.0);
        t.Commit();

        double feet3 = QSTotalVolumeCmd.SumVolume(doc, new[] { wall.Id, floor.Id }, out int processed, out int skipped);

        Assert.Equal((150.0, 2, 0), (feet3, processed, skipped));
        // 150 ft³ times about 0.0283168 m³/ft³ gives roughly 4.2475 m³.
        Assert.Equal(4.2475, DCQUnitUtils.CubicFeetToCubicMeter(feet3), 4);
    }

    [Fact]
    public void ElementsWithoutAStoredDoubleVolumeAndStaleIdsAreSkipped()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Wall noValue = doc.Add(new Wall());
        noValue.AddParameter(Volume, StorageType.Double);
        Wall integer = doc.Add(new Wall());
        integer.AddParameter(Volume, StorageType.Integer).Set(7);
        Wall noParameter = doc.Add(new Wall());
        Wall counted = doc.Add(new Wall());
        counted.AddParameter(Volume, StorageType.Double).Set(0.0);
        t.Commit();

        // Skipped are a parameter with no value, an integer-stored volume, a missing parameter and
        // id 42, which is not in the document; a stored 0.0 still counts as processed.
        double feet3 = QSTotalVolumeCmd.SumVolume(doc,
            new[] { noValue.Id, integer.Id, noParameter.Id, new ElementId(42), counted.Id }, out int processed, out int skipped);

        Assert.Equal((0.0, 1, 4), (feet3, processed, skipped));
    }
}

/*
 * Exercises the family parameter tools on an in-memory family with two length parameters and one
 * text parameter. The tests cover setting formulas and values, adding definitions from the shared
 * parameter file, replacing a family parameter with a shared one, checking definitions by GUID,
 * and the status and JSON shape of the grid rows. Each engine call takes a list of rows and
 * reports counts, plus a name and reason for each failure.
 */
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class FamilyToolsTests
{
    /// <summary>A family document with one type and the parameters Width, Height (lengths) and Mark (text).</summary>
    private static (Document doc, FamilyManager fm) Family(bool withType = true)
    {
        var doc = new Document { IsFamilyDocument = true };
        FamilyManager fm = doc.FamilyManager;
        using var t = new Transaction(doc, "Family");
        t.Start();
        // Without withType the family has no type at all, which lets a test see the engine give it
        // one.
        if (withType) fm.NewType("T1");
        fm.AddParameter("Width", GroupTypeId.Geometry, SpecTypeId.Length, false);
        fm.AddParameter("Height", GroupTypeId.Geometry, SpecTypeId.Length, false);
        // The last argument makes Mark an instance parameter; Width and Height are type
        // parameters.
        fm.AddParameter("Mark", GroupTypeId.IdentityData, SpecTypeId.String.Text, true);
        t.Commit();
        return (doc, fm);
    }

    /// <summary>
    /// Single throws when the name is absent, so tests that check a removal use DoesNotContain
    /// instead.
    /// </summary>
    private static FamilyParameter P(FamilyManager fm, string name) => fm.Parameters.Single(p => p.Definition.Name == name);

    [Fact]
    public void AFamilyParametersFormulaIsSet()
    {
        var (doc, fm) = Family();

        // The rows are one formula, one value-only row with an empty formula, and one naming a
        // parameter the family lacks.
        FamilyFormulaApplyResult result = FamilyFormulaEngine.ApplyFormulas(doc, new List<FamilyFormulaChange>
        {
            new() { ParameterName = "Width", NewFormula = "Height * 2" },
            new() { ParameterName = "Mark", NewFormula = "", ApplyValue = true, NewValueString = "A1" },
            new() { ParameterName = "Depth", NewFormula = "1" },
        });

        Assert.Equal((3, 2), (result.Requested, result.Applied));
        Assert.Equal(("Depth", "Missing in family."), (result.Failed[0].Name, result.Failed[0].Reason));
        Assert.Equal("Height * 2", P(fm, "Width").Formula);
        Assert.Equal("A1", fm.CurrentType.AsString(P(fm, "Mark")));
        // The engine opens and closes its own transaction, so the document is not modifiable
        // afterwards.
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void FormulaRowsThatCannotApplyAreReportedOneByOne()
    {
        var (doc, fm) = Family(withType: false);
        P(fm, "Height").IsReadOnly = true;

        FamilyFormulaApplyResult failed = FamilyFormulaEngine.ApplyFormulas(doc, new List<FamilyFormulaChange>
        {
            new() { ParameterName = "Height", NewFormula = "1" },
            new() { ParameterName = "Width", NewFormula = "Height", ApplyValue = true, NewValueString = "x" },
            new() { ParameterName = "Width", ApplyValue = true, NewValueString = "abc" },
        });
        // The three rows give one application and two failures, reported in row order: the
        // read-only Height first, then an unparsable value.
        Assert.Equal(new[] { "Read-only in family.", "Could not parse value." }, failed.Failed.Select(f => f.Reason));
        Assert.Equal(1, failed.Applied);
        // The family started with no type; after the run its current type is one named Type 1.
        Assert.Equal("Type 1", fm.CurrentType.Name);

        FamilyFormulaApplyResult value = FamilyFormulaEngine.ApplyFormulas(doc, new List<FamilyFormulaChange>
        {
            new() { ParameterName = "Width", NewFormula = "", ApplyValue = true, NewValueString = "1200" },
        });
        Assert.Equal(1, value.Applied);
        Assert.Null(P(fm, "Width").Formula);
        Assert.Equal(1200 / 304.8, fm.CurrentType.AsDouble(P(fm, "Width")).Value, 9);

        // A project document fails as a whole, reported under the name (document).
        FamilyFormulaApplyResult project = FamilyFormulaEngine.ApplyFormulas(new Document(), new List<FamilyFormulaChange> { new() { ParameterName = "Width" } });
        Assert.Equal("(document)", project.Failed.Single().Name);
    }

    [Fact]
    public void SharedParametersOfTheSpFileAreAddedToTheFamilyAndMissingOnesToTheFile()
    {
        var (doc, fm) = Family();
        doc.Application.SharedParametersFilename = SpSample.Write();
        var newGuid = Guid.NewGuid();

        // Depth_B already sits in the file under its GUID, and Note has a new GUID that must be
        // appended to the file. mark_a is refused because its name is already held under a
        // different GUID.
        FamilyFormulaApplyResult result = FamilyFormulaEngine.AddSharedParameters(doc.Application, doc, new List<FamilySharedAddItem>
        {
            new() { ParameterName = "Depth_B", Guid = SpSample.DepthB, DataTypeLabelOrTypeId = "Length", SpFileGroup = "Data", FamilyGroupName = "Geometry", IsInstance = true },
            new() { ParameterName = "Note", Guid = newGuid, DataTypeLabelOrTypeId = "Text", SpFileGroup = "Notes", FamilyGroupName = "Text" },
            new() { ParameterName = "mark_a", Guid = Guid.NewGuid(), DataTypeLabelOrTypeId = "Text" },
        });

        // Depth_B and Note are added to the family, but only Note is written to the file.
        Assert.Equal((2, 1), (result.Applied, result.AddedToSpFile));
        Assert.Contains("already exists with a different GUID", result.Failed.Single().Reason);
        FamilyParameter depth = P(fm, "Depth_B");
        Assert.True(depth.IsShared && depth.IsInstance && depth.GUID == SpSample.DepthB);
        Assert.Equal(newGuid, P(fm, "Note").GUID);
        Assert.True(AQSharedParameterUtils.TryFindGuidInSpFile(doc.Application.SharedParametersFilename, newGuid));
    }

    [Fact]
    public void AFamilyParameterIsReplacedByASharedOne()
    {
        var (doc, fm) = Family();
        doc.Application.SharedParametersFilename = SpSample.Write();
        // Height gets a formula first, so the test can see that the replacement carries it over.
        using (var t = new Transaction(doc, "Formula")) { t.Start(); fm.SetFormula(P(fm, "Height"), "Width / 2"); t.Commit(); }

        ReplaceApplyResult result = ReplaceParameterEngine.Replace(doc.Application, doc, new List<ReplaceMapping>
        {
            new() { OriginalParameterName = "Height", TargetGuid = SpSample.DepthB, TargetName = "Depth_B", TargetDataTypeLabel = SpecTypeId.Length.TypeId, TargetGroupName = "Data" },
        });

        Assert.Equal((1, 1), (result.Requested, result.Applied));
        FamilyParameter replaced = P(fm, "Depth_B");
        Assert.True(replaced.IsShared && replaced.GUID == SpSample.DepthB);
        Assert.Equal(("Width / 2", false), (replaced.Formula, replaced.IsInstance));
        // TargetGroupName is the group in the shared file; the family group stays that of the
        // replaced Height, which is Geometry.
        Assert.Equal(GroupTypeId.Geometry, replaced.Definition.GetGroupTypeId());
        Assert.DoesNotContain(fm.Parameters, p => p.Definition.Name == "Height");
    }

    [Fact]
    public void ReplacingSkipsSameGuidsAddsMissingDefinitionsAndFailsOnTypeMismatch()
    {
        var (doc, fm) = Family();
        // The file starts as UTF-8 without a byte order mark; after a definition is added it
        // starts with FF FE, the UTF-16 little-endian mark.
        string path = SpSample.Write(encoding: new UTF8Encoding(false));
        doc.Application.SharedParametersFilename = path;
        var newGuid = Guid.NewGuid();

        ReplaceApplyResult first = ReplaceParameterEngine.Replace(doc.Application, doc, new List<ReplaceMapping>
        {
            new() { OriginalParameterName = "Width", TargetGuid = newGuid, TargetName = "AQ_Width", TargetDataTypeLabel = "Length" },
            new() { OriginalParameterName = "Height", TargetGuid = SpSample.MarkA, TargetName = "Mark_A", TargetDataTypeLabel = "Text" },
            new() { OriginalParameterName = "Nope", TargetGuid = SpSample.MarkA },
        });
        Assert.Equal((1, 1), (first.Applied, first.AddedToSpFile));
        // Nope is the last mapping, yet its failure comes first, ahead of Height's Length-to-Text
        // mismatch.
        Assert.Equal(new[] { "Nope", "Height" }, first.Failed.Select(f => f.Name));
        Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(path).Take(2));

        ReplaceApplyResult again = ReplaceParameterEngine.Replace(doc.Application, doc, new List<ReplaceMapping>
        {
            new() { OriginalParameterName = "AQ_Width", TargetGuid = newGuid, TargetName = "AQ_Width", TargetDataTypeLabel = "Length" },
        });
        // AQ_Width already carries the target GUID, so the mapping is skipped rather than applied
        // again.
        Assert.Equal((0, 1), (again.Applied, again.Skipped));
        Assert.Equal("Not a family document.", ReplaceParameterEngine.Replace(doc.Application, new Document(),
            new List<ReplaceMapping> { new() { OriginalParameterName = "X" } }).Failed.Single().Reason);
    }

    [Fact]
    public void EnsuringADefinitionRefusesWhatItCannotWrite()
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        // A new Application has no shared parameter file set.
        Assert.Equal("No active Shared Parameter file is set in Revit.", AQSharedParameterUtils.EnsureDefinitionWithGuid(app, Guid.NewGuid(), "A", "Text", "Data").Message);
        app.SharedParametersFilename = SpSample.Write();
        Assert.Equal("GUID is empty.", AQSharedParameterUtils.EnsureDefinitionWithGuid(app, Guid.Empty, "A", "Text", "Data").Message);

        // Easting is already in the file under this GUID with a different name; that counts as
        // success without creating anything, and the message gives both names.
        EnsureDefinitionResult renamed = AQSharedParameterUtils.EnsureDefinitionWithGuid(app, SpSample.Easting, "East", "Length", "Data");
        Assert.True(renamed.Success && renamed.FoundExisting && !renamed.Created);
        Assert.Equal("GUID already exists as 'Easting' (JSON name 'East').", renamed.Message);
    }

    [Fact]
    public void DataTypesMatchWithoutTheirVersionAndSharedRowsMapTheFormulaStatuses()
    {
        var (_, fm) = Family();
        var row = new ReplaceFamilyParameterModel(P(fm, "Width"), "0", "", false);
        // Before a target is chosen the match is unknown, so the value is null rather than false.
        Assert.Null(row.IsDataTypeMatched);
        // The target's type id carries a -1.0.0 version suffix; once the version is dropped it
        // still matches Length.
        row.TargetSharedParameter = new SharedParameterItemModel { DataType = "Length", DataTypeId = "autodesk.spec.aec:length-1.0.0" };
        Assert.True(row.IsDataTypeMatched);
        row.TargetSharedParameter = new SharedParameterItemModel { DataType = "Text", DataTypeId = SpecTypeId.String.Text.TypeId };
        Assert.Equal("❌ Mismatch", row.DataTypeMatchStatus);
        Assert.Equal("autodesk.spec.aec:tag", AQSharedParameterUtils.SpecIdWithoutVersion("autodesk.spec.aec:tag-1.0.0"));

        Assert.Equal("Ready", new SharedParameterItemModel().StatusBucket);
        // Waiting for SP File matching still counts as Ready; a status starting with Error: goes
        // to Error.
        Assert.Equal("Ready", new SharedParameterItemModel { Status = "Waiting for SP File matching" }.StatusBucket);
        Assert.Equal("Error", new SharedParameterItemModel { Status = "Error: x" }.StatusBucket);
    }

    [Fact]
    public void FormulaJsonUsesNameDataTypeAndFormulaAndLeavesTheRunStateOut()
    {
        // Status and CanApply describe the run and are not written; IsSelected is written even
        // though it is not set here.
        string json = JsonSerializer.Serialize(new[] { new ImportItemModel { ParameterName = "Width", DataType = "Length", TargetFormula = "Height * 2", Status = "Success", CanApply = false } });

        Assert.Equal("[{\"IsSelected\":true,\"Name\":\"Width\",\"DataType\":\"Length\",\"Formula\":\"Height * 2\"}]", json);
        ImportItemModel back = JsonSerializer.Deserialize<List<ImportItemModel>>(json).Single();
        // On reading, the omitted fields come back as Ready and true.
        Assert.Equal(("Width", "Height * 2", "Ready", true), (back.ParameterName, back.TargetFormula, back.Status, back.CanApply));
    }
}

using System.Text;
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

/// <summary>A shared parameter file with two groups and three parameters, written to a temp folder.</summary>
internal static class SpSample
{
    public static readonly Guid MarkA = new("11111111-1111-1111-1111-111111111111");
    public static readonly Guid DepthB = new("22222222-2222-2222-2222-222222222222");
    public static readonly Guid Easting = new("33333333-3333-3333-3333-333333333333");

    public const string Text =
        "# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n" +
        "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n" +
        "*GROUP\tID\tNAME\r\nGROUP\t1\tData\r\nGROUP\t2\tCoordinates\r\n" +
        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n" +
        "PARAM\t11111111-1111-1111-1111-111111111111\tMark_A\tTEXT\t\t1\t1\tNote A\t1\t0\r\n" +
        "PARAM\t22222222-2222-2222-2222-222222222222\tDepth_B\tLENGTH\t\t1\t1\t\t1\t0\r\n" +
        "PARAM\t33333333-3333-3333-3333-333333333333\tEasting\tLENGTH\t\t2\t0\tEast\t1\t0\r\n";

    public static string Write(string text = Text, Encoding encoding = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "fenbevel-sp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "shared.txt");
        File.WriteAllText(path, text, encoding ?? Encoding.Unicode);
        return path;
    }
}

public class SharedParameterTests
{
    private static readonly Category Walls = Category.GetCategory(null, BuiltInCategory.OST_Walls);
    private static readonly Category Floors = Category.GetCategory(null, BuiltInCategory.OST_Floors);

    [Fact]
    public void ADefinitionOfTheSpFileIsBoundToTheProjectAndListedAsAProjectParameter()
    {
        var doc = new Document();
        doc.Application.SharedParametersFilename = SpSample.Write();
        var ext = (ExternalDefinition)doc.Application.OpenSharedParameterFile().Groups["Data"].Definitions["Depth_B"];
        using var t = new Transaction(doc, "Bind");
        t.Start();
        Wall wall = doc.Add(new Wall { Category = Walls });

        bool bound = AQSharedParameterUtils.BindToProject(doc, ext, new[] { BuiltInCategory.OST_Walls }, true,
            AQSharedParameterUtils.GroupNameToGroupTypeId("IdentityData"));
        t.Commit();

        Assert.True(bound);
        ProjectParameterInfo info = Assert.Single(AQSharedParameterUtils.GetProjectParameters(doc));
        Assert.Equal(("Depth_B", SpSample.DepthB, "Length", "IdentityData", true), (info.Name, info.Guid, info.DataType, info.ParameterGroup, info.IsInstance));
        Assert.Equal(new[] { "Walls" }, info.Categories);
        Assert.Equal("Ready", ProjectParameterRow.From(info).StatusBucket);
        Assert.NotNull(wall.get_Parameter(SpSample.DepthB));
    }

    [Fact]
    public void RemoveSelectedUnbindsOnlyTheTickedProjectParameters()
    {
        var doc = new Document();
        doc.Application.SharedParametersFilename = SpSample.Write();
        DefinitionGroup data = doc.Application.OpenSharedParameterFile().Groups["Data"];
        using var t = new Transaction(doc, "Bind");
        t.Start();
        foreach (string name in new[] { "Mark_A", "Depth_B" })
            AQSharedParameterUtils.BindToProject(doc, (ExternalDefinition)data.Definitions[name], new[] { BuiltInCategory.OST_Walls }, true);
        List<ProjectParameterRow> rows = AQSharedParameterUtils.GetProjectParameters(doc).Select(i => ProjectParameterRow.From(i)).ToList();
        rows.Single(r => r.Name == "Mark_A").IsSelected = true;

        // What Remove Selected does in Revit's context, for the ticked rows.
        foreach (ProjectParameterRow row in rows.Where(r => r.IsSelected))
            Assert.True(AQSharedParameterUtils.RemoveFromProject(doc, row.Definition));
        t.Commit();

        Assert.Equal("Depth_B", Assert.Single(AQSharedParameterUtils.GetProjectParameters(doc)).Name);
    }

    [Fact]
    public void BindingAgainWidensTheCategoriesSwitchesTheModeAndNeverDuplicates()
    {
        var doc = new Document();
        doc.Application.SharedParametersFilename = SpSample.Write();
        var ext = (ExternalDefinition)doc.Application.OpenSharedParameterFile().Groups["Data"].Definitions["Mark_A"];
        using var t = new Transaction(doc, "Bind");
        t.Start();

        Assert.True(AQSharedParameterUtils.BindToProject(doc, ext, new[] { BuiltInCategory.OST_Walls }, true));
        AQSharedParameterBindingResult same = AQSharedParameterProvisioner.EnsureProjectBinding(doc, ext, new[] { BuiltInCategory.OST_Walls }, true);
        AQSharedParameterBindingResult wider = AQSharedParameterProvisioner.EnsureProjectBinding(doc, ext, new[] { BuiltInCategory.OST_Floors }, false);
        AQSharedParameterBindingResult none = AQSharedParameterProvisioner.EnsureProjectBinding(doc, ext, Array.Empty<BuiltInCategory>(), true);
        t.Commit();

        Assert.True(same.Success && !same.CreatedBinding && !same.UpdatedBinding);
        Assert.True(wider.UpdatedBinding);
        Assert.False(none.Success);
        ProjectParameterInfo info = Assert.Single(AQSharedParameterUtils.GetProjectParameters(doc));
        Assert.False(info.IsInstance);
        Assert.Equal(new[] { "Walls", "Floors" }, info.Categories);
    }

    [Fact]
    public void ParserListsEveryDefinitionAndMarksTheOnesAlreadyThere()
    {
        var app = new Autodesk.Revit.ApplicationServices.Application { SharedParametersFilename = SpSample.Write() };

        var (items, groups) = AQSharedParameterParser.ParseDefinitionFile(app.OpenSharedParameterFile(),
            (name, guid) => guid == SpSample.MarkA ? "Already Bound" : null);

        Assert.Equal(new[] { "Coordinates", "Data" }, groups.Select(g => g.GroupName));
        Assert.All(groups, g => Assert.True(g.IsChecked));
        Assert.Equal(new[] { "Mark_A", "Depth_B", "Easting" }, items.Select(i => i.ParameterName));
        SharedParameterItemModel bound = items[0], depth = items[1];
        Assert.Equal(("Already Bound", false, false, "Warning"), (bound.Status, bound.CanApply, bound.IsSelected, bound.StatusBucket));
        Assert.Equal(("Ready to Add", true, true, "Ready"), (depth.Status, depth.CanApply, depth.IsSelected, depth.StatusBucket));
        Assert.Equal(("Length", "Data", "Coordinates"), (depth.DataType, depth.GroupName, items[2].SpFileGroup));
        Assert.StartsWith("autodesk.spec.aec:length", depth.DataTypeId);

        var (unselected, _) = AQSharedParameterParser.ParseDefinitionFile(app.OpenSharedParameterFile(), selectAll: false);
        Assert.All(unselected, i => Assert.False(i.IsSelected));
    }

    [Fact]
    public void ProjectRowsWithoutCategoriesWarnAndRowsMissingFromTheFileAreErrors()
    {
        var info = new ProjectParameterInfo { Name = "P", Categories = new List<string>() };
        ProjectParameterRow empty = ProjectParameterRow.From(info, isInCurrentSpFile: false);
        Assert.Equal(("Warning", "No Categories"), (empty.StatusBucket, empty.StatusText));

        info.Categories = new List<string> { "Walls" };
        ProjectParameterRow missing = ProjectParameterRow.From(info, isInCurrentSpFile: false);
        Assert.Equal(("Error", "Not in SP File"), (missing.StatusBucket, missing.StatusText));
        missing.IsInCurrentSpFile = true;
        Assert.Equal(("Ready", "Active"), (missing.StatusBucket, missing.StatusText));
    }

    [Fact]
    public void DeletingDefinitionsRemovesThePARAMLinesOfTheirGuidsOnly()
    {
        string utf8 = SpSample.Write(encoding: new UTF8Encoding(false));
        AQSharedParameterUtils.DeleteDefinitions(utf8, new[] { SpSample.MarkA });

        string[] lines = File.ReadAllLines(utf8);
        Assert.DoesNotContain(lines, l => l.Contains("Mark_A"));
        Assert.Equal(2, lines.Count(l => l.StartsWith("PARAM\t")));
        Assert.True(AQSharedParameterUtils.TryFindGuidInSpFile(utf8, SpSample.Easting));
        Assert.False(AQSharedParameterUtils.TryFindGuidInSpFile(utf8, SpSample.MarkA));
        Assert.True(AQSharedParameterUtils.TryFindGuidInSpFile(SpSample.Write(), SpSample.MarkA));
    }
}

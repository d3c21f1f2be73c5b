/*
 * Tests the hatch sync tool: per-type filters named from prefix, category and type mark; missing
 * type marks filled with serial numbers; and each filled region type's patterns copied into the
 * overrides of the view filter it links to. Filled regions in a legend link to filters through a
 * text parameter holding the filter's UniqueId or, in older data, its name.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class HatchSyncTests
{
    private static readonly Category Walls = Category.GetCategory(null, BuiltInCategory.OST_Walls);
    private static readonly ElementId WallsId = new ElementId(BuiltInCategory.OST_Walls);
    private static readonly ElementId FloorsId = new ElementId(BuiltInCategory.OST_Floors);

    /// <summary>
    /// An empty mark still creates the Type Mark parameter, with an empty value.
    /// </summary>
    private static WallType WallTypeWithMark(Document doc, string name, string mark)
    {
        var type = doc.Add(new WallType { Name = name, FamilyName = "Basic Wall", Category = Walls });
        type.AddParameter(new InternalDefinition { Name = "Type Mark", BuiltInParameter = BuiltInParameter.ALL_MODEL_TYPE_MARK }, StorageType.String).Set(mark);
        return type;
    }

    /// <summary>
    /// The rule value starts as the type's own mark, and the filter name is built the same way the
    /// engine builds it.
    /// </summary>
    private static HatchTypeFilterRow Row(WallType type, string prefix = "AQ_") => new HatchTypeFilterRow
    {
        TypeId = type.Id,
        CategoryId = WallsId,
        CategoryName = "Walls",
        TypeName = type.Name,
        TypeMark = HatchSyncEngine.GetTypeMark(type),
        RuleValue = HatchSyncEngine.GetTypeMark(type),
        FilterName = HatchSyncEngine.BuildTypeFilterName(prefix, "Walls", HatchSyncEngine.GetTypeMark(type), type.Name),
    };

    [Fact]
    public void TypeFiltersAreNamedByCategoryAndMarkAndMatchTheTypesElements()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        View plan = doc.Add(new ViewPlan { Name = "Level 1" });
        WallType w1 = WallTypeWithMark(doc, "Generic 200", "W1");
        Wall wall = doc.Add(new Wall { Category = Walls, TypeId = w1.Id });
        Wall other = doc.Add(new Wall { Category = Walls, TypeId = WallTypeWithMark(doc, "Generic 300", "W2").Id });
        // Both rows are for the same type, so the second must find the filter the first created.
        HatchTypeFilterRow row = Row(w1), again = Row(w1);

        HatchSyncEngine.TypeFilterCreateResult result = HatchSyncEngine.CreateTypeMarkFilters(doc, new[] { row, again }, "Type Mark", "equals", plan);
        t.Commit();

        // One filter is created and one skipped, with no errors, and the statuses are written back
        // to the rows.
        Assert.Equal((1, 1, 0), (result.Created, result.Skipped, result.Error));
        Assert.Equal(("Created", "Filter Exists"), (row.Status, again.Status));
        var filter = (ParameterFilterElement)doc.GetElement(Assert.Single(plan.GetFilters()));
        // Prefix AQ_, category Walls and mark W1 are joined with underscores.
        Assert.Equal("AQ_Walls_W1", filter.Name);
        Assert.Equal(new[] { WallsId }, filter.GetCategories());
        var rule = (FilterStringRule)Assert.Single(((ElementParameterFilter)filter.GetElementFilter()).GetRules());
        Assert.Equal("W1", rule.RuleString);
        // The rule matches on the mark W1, so the W2 wall does not pass.
        Assert.True(filter.GetElementFilter().PassesFilter(wall));
        Assert.False(filter.GetElementFilter().PassesFilter(other));
    }

    [Fact]
    public void DoesNotEqualInvertsAnEqualsRuleAndNamesFallBackToTheTypeName()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        WallType w1 = WallTypeWithMark(doc, "Generic 200", "W1");
        Wall wall = doc.Add(new Wall { Category = Walls, TypeId = w1.Id });
        // Does not equal is built as an equals rule inside an inverted filter.
        HatchSyncEngine.CreateTypeMarkFilters(doc, new[] { Row(w1, "NOT_") }, "Type Mark", "does not equal");
        ParameterFilterElement contains = HatchSyncEngine.CreateManualFilter(doc, "A:B", "Walls", "Type Mark", "contains", "w");
        t.Commit();

        var inverted = (ElementParameterFilter)HatchSyncEngine.CollectFilters(doc).Single(f => f.Name == "NOT_Walls_W1").GetElementFilter();
        Assert.True(inverted.Inverted);
        Assert.False(inverted.PassesFilter(wall));
        // The colon in the name is replaced by an underscore, and contains with a lowercase w
        // still matches the mark W1.
        Assert.Equal("A_B", contains.Name);
        Assert.True(contains.GetElementFilter().PassesFilter(wall));

        // With no mark, or a mark equal to the type name apart from case, the name uses the type
        // name as spelled.
        Assert.Equal("AQ_Walls_Generic", HatchSyncEngine.BuildTypeFilterName("AQ_", "Walls", "", "Generic"));
        Assert.Equal("AQ_Walls_Generic", HatchSyncEngine.BuildTypeFilterName("AQ_", "Walls", "generic", "Generic"));
        Assert.Equal("AQ_A_B_x", HatchSyncEngine.BuildTypeFilterName("AQ_", "A:B", "x", "y"));
        // The double space becomes a single underscore.
        Assert.Equal("AQ_Walls_Generic_200", HatchSyncEngine.BuildGeneratedRuleValue("AQ_", "Walls", "Generic  200"));
        // The slash becomes an underscore after the fixed source prefix.
        Assert.Equal("AQ HatchSync Source - A_B", HatchSyncEngine.BuildSourceFilledRegionTypeName("A/B"));
    }

    [Fact]
    public void AMissingTypeMarkGetsTheFirstFreeSerialOfItsCategory()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        WallTypeWithMark(doc, "A", "WL01");
        WallTypeWithMark(doc, "B", "WL02");
        WallType unmarked = WallTypeWithMark(doc, "C", "");
        HatchTypeFilterRow row = Row(unmarked);

        // WL01 and WL02 are taken, so the unmarked type gets WL03.
        HatchSyncEngine.SetupResult result = HatchSyncEngine.WriteMissingRuleValues(doc, new[] { row }, "Type Mark", "WL");
        t.Commit();

        Assert.Equal(1, result.Success);
        Assert.Equal("WL03", HatchSyncEngine.GetTypeMark(unmarked));
        Assert.Equal(("WL03", "Value Written"), (row.RuleValue, row.Status));
        // Naming Type Name instead of Type Mark writes no values.
        Assert.Equal(0, HatchSyncEngine.WriteMissingRuleValues(doc, new[] { row }, "Type Name", "WL").Success);
    }

    [Fact]
    public void SyncCopiesEachLinkedRegionTypeIntoItsFilterInEveryViewUsingIt()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        View legend = doc.Add(new View { Name = "Hatch Legend", ViewType = ViewType.Legend });
        View plan = doc.Add(new ViewPlan { Name = "Level 1" });
        // The solid pattern has no fill grids; the hatch has one grid at π/4.
        FillPatternElement solid = doc.Add(new FillPatternElement(new FillPattern()));
        var hatchPattern = new FillPattern();
        hatchPattern.SetFillGrids(new[] { new FillGrid { Angle = Math.PI / 4 } });
        FillPatternElement hatch = doc.Add(new FillPatternElement(hatchPattern) { Name = "Diagonal" });
        // One rule is shared by all three filters; its value plays no part in the sync.
        var rule = new FilterStringRule(new ParameterValueProvider(new ElementId(BuiltInParameter.ALL_MODEL_TYPE_MARK)), new FilterStringEquals(), "X");
        ParameterFilterElement floors = ParameterFilterElement.Create(doc, "AQ_Floors_F1", new[] { FloorsId }, new ElementParameterFilter(rule, false));
        ParameterFilterElement walls = ParameterFilterElement.Create(doc, "AQ_Walls_W1", new[] { WallsId }, new ElementParameterFilter(rule, false));
        ParameterFilterElement mixed = ParameterFilterElement.Create(doc, "AQ_Mixed", new[] { WallsId, FloorsId }, new ElementParameterFilter(rule, false));
        plan.AddFilter(floors.Id);
        plan.AddFilter(walls.Id);
        plan.AddFilter(mixed.Id);
        // Each region gets its own type, with a coloured diagonal hatch in front and a solid fill
        // behind, plus a link parameter holding the given filter reference.
        FilledRegion Region(string filterRef, Color colour)
        {
            var type = doc.Add(new FilledRegionType { Name = "AQ HatchSync Source - " + filterRef });
            type.ForegroundPatternId = hatch.Id;
            type.ForegroundPatternColor = colour;
            type.BackgroundPatternId = solid.Id;
            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(XYZ.Zero, XYZ.BasisX));
            loop.Append(Line.CreateBound(XYZ.BasisX, new XYZ(1, 1, 0)));
            loop.Append(Line.CreateBound(new XYZ(1, 1, 0), XYZ.Zero));
            FilledRegion region = FilledRegion.Create(doc, type.Id, legend.Id, new[] { loop });
            region.AddParameter(new InternalDefinition { Name = HatchSyncEngine.DefaultParamName }, StorageType.String).Set(filterRef);
            return region;
        }
        // Floors and the mixed filter are linked by UniqueId, walls by name, and the last region
        // by an empty reference.
        Region(floors.UniqueId, new Color(200, 10, 10));
        Region(walls.Name, new Color(10, 200, 10));
        Region(mixed.UniqueId, new Color(1, 2, 3));
        FilledRegion unlinked = Region("", new Color(0, 0, 0));

        HatchSyncEngine.SyncResult result = HatchSyncEngine.SyncAll(doc, legend, legend, HatchSyncEngine.DefaultParamName, true, true, false);
        t.Commit();

        // Floors and walls are applied; the mixed-category filter and the unlinked region are
        // skipped.
        Assert.Equal((2, 2, 0), (result.Success, result.Skipped, result.Error));
        OverrideGraphicSettings floorOverrides = plan.GetFilterOverrides(floors.Id), wallOverrides = plan.GetFilterOverrides(walls.Id);
        Assert.Equal((200, 10, 10), (floorOverrides.SurfaceForegroundPatternColor.Red, floorOverrides.SurfaceForegroundPatternColor.Green, floorOverrides.SurfaceForegroundPatternColor.Blue));
        Assert.Equal((hatch.Id, solid.Id), (floorOverrides.SurfaceForegroundPatternId, floorOverrides.SurfaceBackgroundPatternId));
        // Floors receive surface patterns and no cut pattern, while walls receive cut patterns.
        Assert.Equal(ElementId.InvalidElementId, floorOverrides.CutForegroundPatternId);
        Assert.Equal(hatch.Id, wallOverrides.CutForegroundPatternId);
        Assert.Equal(10, wallOverrides.CutForegroundPatternColor.Red);
        // The mixed filter gets no override colour.
        Assert.False(plan.GetFilterOverrides(mixed.Id).SurfaceForegroundPatternColor.IsValid);

        List<HatchSyncRow> rows = HatchSyncEngine.BuildSyncRows(doc, legend, legend, HatchSyncEngine.DefaultParamName);
        Assert.Equal("Linked + Applied", rows.Single(r => r.FilterName == "AQ_Floors_F1").Status);
        // Pattern angles are listed in radians in the invariant culture, here π/4.
        Assert.Equal((Math.PI / 4).ToString(System.Globalization.CultureInfo.InvariantCulture), rows.Single(r => r.FilterName == "AQ_Floors_F1").ForegroundPatternAngles);
        Assert.Equal("Mixed Categories", rows.Single(r => r.FilterName == "AQ_Mixed").Status);
        // The region with an empty reference is reported as No Link.
        Assert.Equal("No Link", rows.Single(r => r.FillRegionId == unlinked.Id).Status);
        // A link by name is shown as a legacy link.
        Assert.Equal("Legacy name: AQ_Walls_W1", rows.Single(r => r.FilterName == "AQ_Walls_W1").LinkDisplay);
    }

    [Fact]
    public void RowStatusesDecideWhatCanBeCreatedAndWhichBucketTheyShowIn()
    {
        // A row whose filter exists cannot be created, even with a rule value.
        Assert.False(new HatchTypeFilterRow { RuleValue = "X", Status = "Filter Exists" }.CanCreate);
        Assert.True(new HatchTypeFilterRow { RuleValue = "X", Status = "Missing Value" }.CanCreate);
        Assert.Equal("Ready", new FilterManageRow { Status = "Applied" }.StatusBucket);
        // A manage row with no status falls in Warning, and a sync row with none has an empty
        // bucket.
        Assert.Equal("Warning", new FilterManageRow().StatusBucket);
        Assert.Equal("", new HatchSyncRow().StatusBucket);
    }
}

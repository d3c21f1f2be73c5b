using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class PaneTests
{
    [Fact]
    public void QuickSelectionFindsTheOpeningsOfTheSelectedFloorsOnly()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        Floor selected = doc.Add(new Floor()), other = doc.Add(new Floor());
        Wall wall = doc.Add(new Wall());
        Opening inSelected = doc.Add(new Opening { Host = selected });
        doc.Add(new Opening { Host = other });
        doc.Add(new Opening { Host = wall });
        t.Commit();

        // Only floors are kept: the wall and the opening in the selection drop out.
        List<ElementId> floors = QuickSelectionEngine.FilterFloors(doc, new[] { selected.Id, wall.Id, inSelected.Id });
        Assert.Equal(new[] { selected.Id }, floors);
        // Openings on the unselected floor and on the wall are not returned.
        Assert.Equal(new[] { inSelected.Id }, QuickSelectionEngine.FindFloorVoids(doc, floors));
    }

    [Fact]
    public void NamingRulesComposeTypeNamesAndWallFunctionCodes()
    {
        string rule = AQPropertiesNaming.BuildRuleName("OBRINIX", "", "-", new List<string> { "Type Mark", "Function", "Width" },
            new List<string> { "W1", "EXT", "200" }, true);

        // The type mark is wrapped in parentheses, and each value is followed by the separator,
        // trailing one included.
        Assert.Equal("OBRINIX-(W1)-EXT-200-", rule);
        // Composing the type name drops the trailing separator.
        Assert.Equal("OBRINIX-(W1)-EXT-200", AQPropertiesNaming.ComposeTypeName(rule));
        // With the last argument false and only a Width value, the rule comes out empty.
        Assert.Equal("", AQPropertiesNaming.BuildRuleName("OBRINIX", "", "-", new List<string> { "Width" }, new List<string> { "200" }, false));
        Assert.Equal("INT", AQPropertiesNaming.FunctionCodeFromInteger((int)WallFunction.Interior));
        Assert.Equal("EXT", AQPropertiesNaming.FunctionCodeFromInteger((int)WallFunction.Exterior));
        // The prefix and the code after it are removed; a name without the prefix is returned
        // unchanged.
        Assert.Equal("Concrete", AQPropertiesNaming.CleanObrinixPrefix("OBRINIX-RC-Concrete"));
        Assert.Equal("Concrete", AQPropertiesNaming.CleanObrinixPrefix("Concrete"));
    }

    [Fact]
    public void TypeMarkPolicyKeepsOnlyPrefixedNumbersAndPreviewsTheNextFreeOne()
    {
        var used = new HashSet<int> { 1, 2, 4 };
        // 3 is the lowest number missing from {1, 2, 4}; the preview pads it to two digits and
        // leaves the set untouched.
        Assert.Equal("D-03", AQPropertiesTypeMarkPolicy.ProspectiveMark("X", "D-", false, used));
        Assert.Equal(3, used.Count);
        // Unlike the preview, NextFreeNumber adds the number it returns to the set.
        Assert.Equal(3, AQPropertiesTypeMarkPolicy.NextFreeNumber(used));
        Assert.Contains(3, used);

        // The prefix matches case-insensitively, but the rest must be digits only.
        Assert.True(AQPropertiesTypeMarkPolicy.KeepExisting("d-07", "D-", false, false, false, false));
        Assert.False(AQPropertiesTypeMarkPolicy.KeepExisting("D-7a", "D-", false, false, false, false));
        // Setting the third or the fifth flag renumbers even a mark that fits.
        Assert.False(AQPropertiesTypeMarkPolicy.KeepExisting("D-07", "D-", true, false, false, false));
        Assert.False(AQPropertiesTypeMarkPolicy.KeepExisting("D-07", "D-", false, false, true, false));
    }

    [Fact]
    public void NamingCodesKnowTheirCategoriesAndMarks()
    {
        // Category lookup ignores case but not surrounding spaces.
        Assert.True(AQNamingCodes.HasCodesFor("WALLS"));
        Assert.False(AQNamingCodes.HasCodesFor("Walls "));
        // An unknown category still yields one subtype with an empty code; null yields none.
        Assert.Equal("", Assert.Single(AQNamingCodes.GetSubtypes("Foo")).Code);
        Assert.Empty(AQNamingCodes.GetSubtypes(null));
        // A blank mark counts as recognised.
        Assert.True(AQNamingCodes.IsMarkRecognized("  "));
        Assert.False(AQNamingCodes.IsMarkRecognized("QQQ"));
    }
}

public class AQPropertiesTests
{
    private static readonly Category Walls = Category.GetCategory(null, BuiltInCategory.OST_Walls);

    private static (Document doc, Wall exterior, Wall interior) TwoWallTypes()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        WallType WallTypeOf(string name, WallFunction function, double widthMm)
        {
            var type = doc.Add(new WallType { Name = name, Category = Walls });
            // The mark starts empty, so Apply has to number both types.
            type.AddParameter(new InternalDefinition { Name = "Type Mark", BuiltInParameter = BuiltInParameter.ALL_MODEL_TYPE_MARK }, StorageType.String).Set("");
            type.AddParameter(new InternalDefinition { Name = "Function", BuiltInParameter = BuiltInParameter.FUNCTION_PARAM }, StorageType.Integer).Set((int)function);
            type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
            {
                new CompoundStructureLayer(DCQUnitUtils.MmToFeet(widthMm), MaterialFunctionAssignment.Structure, ElementId.InvalidElementId)
            }));
            return type;
        }
        WallType ext = WallTypeOf("Generic 200", WallFunction.Exterior, 200), inner = WallTypeOf("Generic 250", WallFunction.Interior, 250);
        Wall exterior = doc.Add(new Wall { Category = Walls, TypeId = ext.Id }), interior = doc.Add(new Wall { Category = Walls, TypeId = inner.Id });
        t.Commit();
        return (doc, exterior, interior);
    }

    [Fact]
    public void ApplyNumbersAndRenamesTheAnalysedWallTypesByTheirRule()
    {
        var (doc, exterior, interior) = TwoWallTypes();
        List<AQPropertiesRuleSnapshot> rules = AQPropertiesAnalyzeEngine.DefaultRules();

        // Instance ids are passed in, and their types are what gets analysed.
        AQPropertiesModel.Analysis analysis = AQPropertiesModel.Analyze(doc, new List<long> { exterior.Id.Value, interior.Id.Value }, rules);
        Assert.Equal(2, analysis.Types.Count);
        // Function shows its label ("Exterior"), so it is not offered as free text.
        Assert.True(analysis.Types[0].Parameters.Single(p => p.Name == "Function").IsReadOnly);
        // "W" is the prefix; numbering appends -01 and -02 in the order the types were analysed.
        foreach (AQPropertiesModel.TypeRow row in analysis.Types)
            row.TypeMark.Value = "W";
        string status = AQPropertiesModel.RunApply(doc, AQPropertiesModel.BuildApplyRequest(analysis.DocumentGuid, analysis.Types, rules));

        Assert.Contains("Committed", status);
        Element exteriorType = doc.GetElement(exterior.GetTypeId()), interiorType = doc.GetElement(interior.GetTypeId());
        Assert.Equal("W-01", exteriorType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).AsString());
        Assert.Equal("OBRINIX-(W-01)-EXT-200", exteriorType.Name);
        Assert.Equal("W-02", interiorType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).AsString());
        Assert.Equal("OBRINIX-(W-02)-INT-250", interiorType.Name);
        AQPropertiesModel.Analysis after = AQPropertiesModel.Analyze(doc, new List<long> { exterior.Id.Value }, rules);
        // Analysing again gives the same name, so a second run leaves the mark and name as they
        // are.
        Assert.Equal("OBRINIX-(W-01)-EXT-200", after.Types.Single().Result.ProspectiveName);
    }

    [Fact]
    public void AManualTypeMarkIsWritten()
    {
        var (doc, exterior, _) = TwoWallTypes();
        // The request names the document by creation GUID and each target by its expected type id.
        var request = new AQPropertiesApplyRequest
        {
            ExpectedDocumentCreationGuid = doc.CreationGUID.ToString(),
            PreviewOnly = false,
            Targets = { new AQPropertiesApplyTarget { ElementIdValue = exterior.Id.Value, ExpectedTypeIdValue = exterior.GetTypeId().Value } },
            Changes = { new AQPropertiesParameterChange { ParameterName = "Type Mark", IsTypeParameter = true, Value = "X-9", ExpectedTypeIdValue = exterior.GetTypeId().Value } },
        };

        AQPropertiesApplyResult result = AQPropertiesApplyEngine.Execute(doc, request);

        Assert.True(result.Success, result.Error);
        Assert.Equal("X-9", doc.GetElement(exterior.GetTypeId()).get_Parameter(BuiltInParameter.WINDOW_TYPE_ID).AsString());
    }
}

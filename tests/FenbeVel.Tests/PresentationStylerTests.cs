/*
 * Covers the presentation styler end to end. The built-in catalog must hold fourteen distinct
 * styles, each with floor plan, elevation, section and 3D variants. CreateTemplates builds or
 * updates one view template per requested kind that the project actually has, and each template
 * carries category visibility, graphic overrides and prefixed filters. DuplicateWithTemplate
 * copies a view under a free name and adds the style's filters without dropping the user's own.
 * Line-pattern lookup and view-kind classification are tested on their own. Project() supplies the
 * minimal document that the template tests need.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class PresentationStylerTests
{
    /// <summary>
    /// Single throws if no built-in style, or more than one, has the name.
    /// </summary>
    private static AQPresStyle Style(string name) => AQPresStyleCatalog.BuiltIn().Single(s => s.Name == name);

    /// <summary>
    /// Turns a colour into a tuple so it can be compared in a single assertion.
    /// </summary>
    private static (byte, byte, byte) Rgb(Color c) => (c.Red, c.Green, c.Blue);

    /// <summary>A project with one floor plan "Level 1", a solid drafting fill and a "Dash" line pattern.</summary>
    private static (Document doc, ViewPlan plan, FillPatternElement solid) Project()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        ViewPlan plan = doc.Add(new ViewPlan { Name = "Level 1", ViewType = ViewType.FloorPlan });
        FillPatternElement solid = doc.Add(new FillPatternElement { Name = "<Solid fill>" });
        // Walls are expected to use this solid drafting fill as their cut foreground pattern.
        solid.SetFillPattern(new FillPattern { Name = "<Solid fill>", Target = FillPatternTarget.Drafting });
        doc.Add(new LinePatternElement { Name = "Dash" });
        t.Commit();
        return (doc, plan, solid);
    }

    [Fact]
    public void TheCatalogHoldsFourteenStylesEachWithTheFourViewKinds()
    {
        List<AQPresStyle> styles = AQPresStyleCatalog.BuiltIn();

        Assert.Equal(14, styles.Select(s => s.Name).Distinct().Count());
        // Assert.Equal compares sequences in order, so every style's variant keys must appear in
        // exactly this order.
        Assert.All(styles, s => Assert.Equal(new[] { AQPresViewKind.FloorPlan, AQPresViewKind.Elevation, AQPresViewKind.Section, AQPresViewKind.ThreeD },
            s.Variants.Keys));
        // Template names are built as the AQ_PRES_ prefix, the style name, an underscore and the
        // view kind.
        Assert.Equal("AQ_PRES_RD Hydro_Section", AQPresentationEngine.TemplateName(Style("RD Hydro"), AQPresViewKind.Section));
        Assert.Equal(7, Style("RD Dramatic Black").Variants[AQPresViewKind.Elevation].CategoryOverrides[0].CutLineWeight);
        Assert.DoesNotContain(BuiltInCategory.OST_Dimensions, Style("Ink Minimal").Variants[AQPresViewKind.FloorPlan].KeepAnnotations);
        // Every style hides data devices in its 3D variant.
        Assert.All(styles, s => Assert.Contains(BuiltInCategory.OST_DataDevices, s.Variants[AQPresViewKind.ThreeD].HideCategories));
    }

    [Fact]
    public void CreateTemplatesStylesATemplateForEachKindTheProjectHas()
    {
        var (doc, plan, solid) = Project();
        AQPresStyle hydro = Style("RD Hydro");
        AQPresApplyResult result;
        Dictionary<AQPresViewKind, ElementId> ids;
        using (var t = new Transaction(doc, "AQ Presentation Styler"))
        {
            t.Start();
            // The plan's own filter is the user's: it stays off the template made from the plan.
            plan.AddFilter(ParameterFilterElement.Create(doc, "Demolished", new[] { new ElementId(BuiltInCategory.OST_Walls) }).Id);
            // The project has only a floor plan, so of the two kinds requested only FloorPlan can
            // yield a template.
            result = AQPresentationEngine.CreateTemplates(doc, hydro, new[] { AQPresViewKind.FloorPlan, AQPresViewKind.Section }, out ids);
            t.Commit();
        }

        Assert.Equal((1, 0), (result.TemplatesCreated, result.TemplatesUpdated));
        // The missing section view is reported as a skip whose text starts with the kind name.
        Assert.StartsWith("Section:", Assert.Single(result.Skipped));
        var template = (View)doc.GetElement(ids[AQPresViewKind.FloorPlan]);
        Assert.True(template.IsTemplate);
        Assert.Equal("AQ_PRES_RD Hydro_FloorPlan", template.Name);

        // Annotations: hidden except the kept ones; MEP categories hidden.
        Assert.True(template.GetCategoryHidden(new ElementId(BuiltInCategory.OST_SpotElevations)));
        Assert.False(template.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Dimensions)));
        Assert.True(template.GetCategoryHidden(new ElementId(BuiltInCategory.OST_DuctCurves)));

        OverrideGraphicSettings walls = template.GetCategoryOverrides(new ElementId(BuiltInCategory.OST_Walls));
        // The expected wall cut colour is (61, 85, 128).
        Assert.Equal(((byte)61, (byte)85, (byte)128), Rgb(walls.CutLineColor));
        Assert.Equal(solid.Id, walls.CutForegroundPatternId);
        // Floors: the plan entry's line and the palette's floor tint are layered, not replaced.
        OverrideGraphicSettings floors = template.GetCategoryOverrides(new ElementId(BuiltInCategory.OST_Floors));
        Assert.Equal(((byte)0xA3, (byte)0xB2, (byte)0xCE), Rgb(floors.ProjectionLineColor));
        Assert.Equal(((byte)0xEE, (byte)0xF2, (byte)0xF8), Rgb(floors.SurfaceForegroundPatternColor));

        List<string> filters = template.GetFilters().Select(id => doc.GetElement(id).Name).ToList();
        // The template carries exactly the variant's filters, so the user's "Demolished" filter on
        // the plan is not among them.
        Assert.Equal(hydro.Variants[AQPresViewKind.FloorPlan].Filters.Count, filters.Count);
        Assert.All(filters, n => Assert.StartsWith("AQ_PRES_RD Hydro_", n));
        // The first filter on the template is expected to carry a transparency override of 30.
        var glazing = (ParameterFilterElement)doc.GetElement(template.GetFilters().First());
        Assert.Equal(30, template.GetFilterOverrides(glazing.Id).Transparency);

        // A second run updates the same template and filters.
        using (var t = new Transaction(doc, "Again"))
        {
            t.Start();
            result = AQPresentationEngine.CreateTemplates(doc, hydro, new[] { AQPresViewKind.FloorPlan }, out _);
            t.Commit();
        }
        Assert.Equal((0, 1), (result.TemplatesCreated, result.TemplatesUpdated));
        // The element count equals the style's filters plus the user's one filter, so the second
        // run reused the existing filters instead of creating new ones.
        Assert.Equal(filters.Count + 1, new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).GetElementCount());
    }

    [Fact]
    public void DuplicateWithTemplateMakesAPresCopyThatKeepsTheUsersFilters()
    {
        var (doc, plan, _) = Project();
        View copy;
        ParameterFilterElement mine;
        using (var t = new Transaction(doc, "Styler"))
        {
            t.Start();
            mine = ParameterFilterElement.Create(doc, "Demolished", new[] { new ElementId(BuiltInCategory.OST_Walls) });
            plan.AddFilter(mine.Id);
            plan.SetFilterVisibility(mine.Id, false);
            AQPresentationEngine.CreateTemplates(doc, Style("RD Pink"), new[] { AQPresViewKind.FloorPlan }, out var ids);
            // Occupying the plain "PRES_" name forces the copy onto a numbered name.
            doc.Add(new ViewPlan { Name = "PRES_Level 1", ViewType = ViewType.FloorPlan });
            copy = AQPresentationEngine.DuplicateWithTemplate(doc, plan, ids[AQPresViewKind.FloorPlan], new List<string>());
            t.Commit();
        }

        // "PRES_Level 1" is taken, so the copy takes the next free suffix.
        Assert.Equal("PRES_Level 1(2)", copy.Name);
        // The copy has no view template assigned, yet it still ends up with the style's prefixed
        // filters.
        Assert.Equal(ElementId.InvalidElementId, copy.ViewTemplateId);
        Assert.Contains(mine.Id, copy.GetFilters());
        // The user's filter comes across with its visibility still off.
        Assert.False(copy.GetFilterVisibility(mine.Id));
        Assert.Contains(copy.GetFilters(), id => doc.GetElement(id).Name.StartsWith(AQPresentationEngine.Prefix));
        // The source plan keeps only its own filter.
        Assert.Equal(new[] { mine.Id }, plan.GetFilters());
    }

    [Fact]
    public void LinePatternsResolveByNameThenByPartAndViewKindsSkipTemplatesAndCeilings()
    {
        // The ignore-case comparer lets "dash" find "Dash" by exact name.
        var patterns = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase) { ["Dash"] = new ElementId(1), ["Dash Dot"] = new ElementId(2) };
        Assert.Equal(new ElementId(1), AQPresentationEngine.ResolveLinePattern(patterns, "dash"));
        // "Dot" has no exact entry, so it falls back to a name containing it, "Dash Dot"; "Zig"
        // matches nothing and null gives null.
        Assert.Equal(new ElementId(2), AQPresentationEngine.ResolveLinePattern(patterns, "Dot"));
        Assert.Null(AQPresentationEngine.ResolveLinePattern(patterns, "Zig"));
        Assert.Null(AQPresentationEngine.ResolveLinePattern(patterns, null));

        Assert.Equal(AQPresViewKind.ThreeD, AQPresentationEngine.KindOf(new View3D { ViewType = ViewType.ThreeD }));
        // Templates and ceiling plans have no kind, so they are not styled.
        Assert.Null(AQPresentationEngine.KindOf(new ViewPlan { ViewType = ViewType.FloorPlan, IsTemplate = true }));
        Assert.Null(AQPresentationEngine.KindOf(new ViewPlan { ViewType = ViewType.CeilingPlan }));
    }
}

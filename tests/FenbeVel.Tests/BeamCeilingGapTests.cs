/*
 * Tests the beam-to-ceiling gap measurement end to end. Each test builds a small model in one
 * committed transaction, runs BeamCeilingGapEngine.MeasureAndWrite over the whole model or the
 * selection, and reads each beam's gap back in millimetres from its shared parameter. A beam with
 * nothing found below gets 999000 mm, the no-value mark. The range filters and the legend scan
 * must keep that mark apart from real ranges. The last test runs the colour legend builder twice
 * on one drafting view and checks that the second call replaces what the first one drew.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using static FenbeVel.Tests.StructureModel;

namespace FenbeVel.Tests;

/// <summary>
/// The window's Run button reaches BeamCeilingGapEngine.MeasureAndWrite; these tests call it on
/// small models: beams 3000-3500 mm high, ceilings and floors below them.
/// </summary>
public class BeamCeilingGapTests
{
    /// <summary>
    /// Builds the model in its own committed transaction, so the engine starts with no transaction
    /// open; the 3D view family type gives the document a type to make the "AQ_BeamGap_3D" view
    /// from.
    /// </summary>
    private static (Document doc, UIDocument uidoc) Model(Action<Document> build)
    {
        Document doc = NewDocument();
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            doc.Add(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
            build(doc);
            t.Commit();
        }
        return (doc, new UIDocument(doc));
    }

    /// <summary>
    /// The beam is 500 mm deep and 300 mm wide and spans x0 to x1 in mm. With the default, its
    /// underside is at 3000 mm and its top at 3500 mm; gaps are measured from that underside.
    /// </summary>
    private static FamilyInstance Beam(Document doc, double x0, double x1, double bottomMm = 3000) =>
        Add(doc, new FamilyInstance(), BuiltInCategory.OST_StructuralFraming, Box(x0, 0, bottomMm, x1, 300, bottomMm + 500));

    /// <summary>
    /// Measures every beam in the model with Ceiling as the reference; a null maxMm passes no
    /// search limit.
    /// </summary>
    private static BeamGapResult Measure(UIDocument uidoc, GapReferenceMode mode = GapReferenceMode.Ceiling, double? maxMm = null) =>
        BeamCeilingGapEngine.MeasureAndWrite(uidoc, new BeamGapOptions { Scope = GapScope.EntireModel, Mode = mode, MaxSearchMm = maxMm });

    /// <summary>
    /// Reads the written gap back in millimetres from the parameter named by the engine.
    /// </summary>
    private static double Gap(Element beam) => Mm(beam.LookupParameter(BeamCeilingGapEngine.SpParamName));

    [Fact]
    public void GapToTheCeilingUndersideIsWrittenAndABeamWithNothingBelowGetsTheNoValueMark()
    {
        FamilyInstance overCeiling = null, overNothing = null;
        var (doc, uidoc) = Model(d =>
        {
            overCeiling = Beam(d, 0, 3000);
            overNothing = Beam(d, 6000, 9000);
            // The ceiling spans x -500 to 3500, so only the first beam lies over it; its underside
            // at 2700 mm gives 3000 - 2700 = 300 mm.
            Add(d, new Ceiling(), BuiltInCategory.OST_Ceilings, Box(-500, -500, 2700, 3500, 800, 2750));
        });

        BeamGapResult result = Measure(uidoc);

        Assert.True(result.Success, result.Message);
        // The beam with no target counts as no-target, not as an error.
        Assert.Equal((2, 1, 1, 0), (result.BeamCount, result.WrittenCount, result.NoTargetCount, result.ErrorCount));
        Assert.Equal(300, Gap(overCeiling), 3);
        // The no-value mark is a real stored value, so filters can match beams that found nothing.
        Assert.Equal(999000, Gap(overNothing), 3);
        // The shared parameter is in the file and bound to the project; the ray view exists.
        Assert.Contains(BeamCeilingGapEngine.SpParamName, File.ReadAllText(doc.Application.SharedParametersFilename));
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(View3D)), v => v.Name == "AQ_BeamGap_3D");
    }

    [Fact]
    public void AFloorMetBeforeAnyCeilingMeansNoCeilingAndTheSearchLimitCutsOffDistantCeilings()
    {
        FamilyInstance overFloor = null, overFarCeiling = null;
        var (_, uidoc) = Model(d =>
        {
            overFloor = Beam(d, 0, 3000);
            // The floor at 2000-2200 mm is met before the ceiling at 1500-1550 mm, so the beam is
            // reported as having no ceiling even though one lies further down.
            Add(d, new Floor(), BuiltInCategory.OST_Floors, Box(-500, -500, 2000, 3500, 800, 2200));
            Add(d, new Ceiling(), BuiltInCategory.OST_Ceilings, Box(-500, -500, 1500, 3500, 800, 1550));
            overFarCeiling = Beam(d, 6000, 9000);
            // Underside 1000 mm below the beam: its top is within an 980 mm limit, its underside is not.
            Add(d, new Ceiling(), BuiltInCategory.OST_Ceilings, Box(5500, -500, 2000, 9500, 800, 2050));
        });

        // With a 980 mm limit, the far ceiling's top is 3000 - 2050 = 950 mm below the beam but
        // its underside is 1000 mm below, so the limit is judged on the underside.
        BeamGapResult result = Measure(uidoc, maxMm: 980);

        Assert.Equal((0, 2), (result.WrittenCount, result.NoTargetCount));
        Assert.Equal(999000, Gap(overFloor), 3);
        Assert.Equal(999000, Gap(overFarCeiling), 3);
    }

    [Fact]
    public void ACeilingCrossingTheBeamGivesANegativeGap()
    {
        FamilyInstance beam = null;
        var (_, uidoc) = Model(d =>
        {
            beam = Beam(d, 0, 3000);
            // Ceiling underside 200 mm above the beam's bottom.
            Add(d, new Ceiling(), BuiltInCategory.OST_Ceilings, Box(-500, -500, 3200, 3500, 800, 3250));
        });

        Measure(uidoc);

        // 3000 - 3200 = -200 mm; a ceiling above the beam's bottom is written as a negative gap,
        // not clamped to zero.
        Assert.Equal(-200, Gap(beam), 3);
    }

    [Fact]
    public void RoomModeMeasuresToTheTopOfTheRoomBelow()
    {
        FamilyInstance beam = null;
        var (_, uidoc) = Model(d =>
        {
            beam = Beam(d, 0, 3000);
            // Room mode uses the room's volume, 0 to 2600 mm high, as the target in place of a
            // ceiling.
            d.Add(new Room()).SetGeometry(new[] { Box(-1000, -1000, 0, 4000, 1000, 2600) });
        });

        BeamGapResult result = Measure(uidoc, GapReferenceMode.Room);

        Assert.Equal(1, result.WrittenCount);
        // 3000 - 2600 = 400 mm from the beam's bottom to the room's top.
        Assert.Equal(400, Gap(beam), 3);
    }

    [Fact]
    public void SelectionScopeMeasuresOnlyTheSelectedBeams()
    {
        FamilyInstance unselected = null, selected = null;
        Ceiling ceiling = null;
        var (_, uidoc) = Model(d =>
        {
            unselected = Beam(d, 0, 3000);
            selected = Beam(d, 6000, 9000);
            ceiling = Add(d, new Ceiling(), BuiltInCategory.OST_Ceilings, Box(-500, -500, 2700, 3500, 800, 2750));
        });
        // The ceiling is selected too, but it is not counted as a beam, so BeamCount stays 1.
        uidoc.Selection.SetElementIds(new[] { selected.Id, ceiling.Id });

        BeamGapResult result = BeamCeilingGapEngine.MeasureAndWrite(uidoc, new BeamGapOptions { Scope = GapScope.Selection });

        // The selected beam at x 6000-9000 lies beyond the ceiling's x range, so its one result is
        // no-target.
        Assert.Equal((1, 1), (result.BeamCount, result.NoTargetCount));
        // The unselected beam gets no value at all, not even the no-value mark.
        Assert.False(unselected.LookupParameter(BeamCeilingGapEngine.SpParamName).HasValue);
    }

    [Fact]
    public void FiltersColourTheRangesAndKeepTheNoValueMarkOutOfOpenRanges()
    {
        FamilyInstance near = null, none = null;
        ViewPlan view = null;
        var (doc, uidoc) = Model(d =>
        {
            near = Beam(d, 0, 3000);
            none = Beam(d, 6000, 9000);
            Add(d, new Ceiling(), BuiltInCategory.OST_Ceilings, Box(-500, -500, 2700, 3500, 800, 2750));
            view = d.Add(new ViewPlan { Name = "F19" });
        });
        Measure(uidoc);
        // Ranges take the lower bound inclusive and the upper bound exclusive; Over300 has no
        // MaxMm, so it has no upper bound.
        var rules = new List<ElevationRangeRuleDef>
        {
            new() { Name = "From0to300", MinMm = 0, MaxMm = 300, R = 255 },
            new() { Name = "Over300", MinMm = 300, G = 255 },
        };

        string message = BeamCeilingGapEngine.CreateFilters(doc, view, rules, true);

        // Three filters come from two rules plus the no-value filter.
        Assert.StartsWith("Đã tạo 3 filter mới, cập nhật 0", message);
        var filters = view.GetFilters().Select(id => (ParameterFilterElement)doc.GetElement(id)).ToList();
        // Filter names are the rule names prefixed with "AQ_BeamGap_", in rule order, followed by
        // the no-value filter.
        Assert.Equal(new[] { "AQ_BeamGap_From0to300", "AQ_BeamGap_Over300", "AQ_BeamGap_No_Ceiling" }, filters.Select(f => f.Name));
        // 300 mm sits in [300, ∞), not in [0, 300); 999000 mm only in the no-value filter.
        Assert.Equal(new[] { false, true, false }, filters.Select(f => f.Matches(near)));
        Assert.Equal(new[] { false, false, true }, filters.Select(f => f.Matches(none)));

        // Removing takes every one of this engine's filters off the view, leaving it with none.
        string removed = BeamCeilingGapEngine.RemoveFiltersFromView(doc, view);
        Assert.StartsWith("Đã gỡ 3 filter", removed);
        Assert.Empty(view.GetFilters());
    }

    [Fact]
    public void TheLegendListsOnlyTheRangesFoundInTheViewWithLowerBoundsInclusive()
    {
        var (doc, _) = Model(d => { });
        var view = new ViewPlan();
        using (var t = new Transaction(doc, "Beams"))
        {
            t.Start();
            view = doc.Add(new ViewPlan { Name = "L1" });
            var definition = new InternalDefinition { Name = BeamCeilingGapEngine.SpParamName };
            // The values are written straight into the parameter in feet, without running the
            // measurement.
            foreach (double mm in new[] { 50.0, 998999.5 })
                Beam(doc, 0, 3000).AddParameter(definition, StorageType.Double).Set(Ft(mm));
            t.Commit();
        }
        var rules = new List<ElevationRangeRuleDef>
        {
            new() { Name = "From0to50", MinMm = 0, MaxMm = 50 },
            new() { Name = "From50to100", MinMm = 50, MaxMm = 100 },
        };

        var (present, noValue) = BeamCeilingGapEngine.FilterRulesPresentInView(doc, view, rules);

        // 50 falls in [50, 100) and not in [0, 50), so only From50to100 is present.
        Assert.Equal(new[] { "From50to100" }, present.Select(r => r.Name));
        // 998999.5 still counts as the no-value mark, so the scan does not need an exact 999000.
        Assert.True(noValue);
    }

    [Fact]
    public void TheLegendIsDrawnInItsDraftingViewAndRedrawnOnSync()
    {
        var (doc, _) = Model(d =>
        {
            // The builder draws with the drafting view type, the solid region type, the solid fill
            // pattern and the default text note type.
            d.Add(new ViewFamilyType { Name = "Drafting", ViewFamily = ViewFamily.Drafting });
            d.Add(new FilledRegionType { Name = "Solid" });
            d.Add(new FillPatternElement(new FillPattern { Name = "<Solid fill>" }));
            d.SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, d.Add(new ElementType { Name = "2.5mm" }).Id);
        });
        // The same view name and title are used on every call, so the second call finds the legend
        // drawn by the first.
        string Draw(params AQLegendEntry[] entries) =>
            AQTransactionUtils.Run(doc, "Legend", () => AQColorLegendBuilder.CreateOrSync(doc, "AQ_BeamGap_Legend", "BEAM - CEILING GAP", entries));
        // Single also fails if the second call made a second drafting view.
        IList<Element> Drawn() => new FilteredElementCollector(doc, new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Single().Id)
            .Where(e => e is TextNote || e is FilledRegion).ToList();

        string created = Draw(new AQLegendEntry { Label = "0 - 50 mm", R = 255 }, new AQLegendEntry { Label = "No ceiling/room found", R = 128, G = 128, B = 128 });
        var first = Drawn();
        // One entry with a new colour: the two earlier rows must be removed, not kept beside it.
        string synced = Draw(new AQLegendEntry { Label = ">= 100 mm", G = 192 });

        Assert.Equal("Đã tạo Legend 'AQ_BeamGap_Legend' với 2 mục.", created);
        Assert.Equal(new[] { "BEAM - CEILING GAP", "0 - 50 mm", "No ceiling/room found" }, first.OfType<TextNote>().OrderByDescending(n => n.Coord.Y).Select(n => n.Text));
        Assert.Equal(2, first.OfType<FilledRegion>().Count());
        Assert.Equal("Đã cập nhật Legend 'AQ_BeamGap_Legend' với 1 mục.", synced);
        // Notes are read top down; after the sync, only the title and the new label remain.
        Assert.Equal(new[] { "BEAM - CEILING GAP", ">= 100 mm" }, Drawn().OfType<TextNote>().OrderByDescending(n => n.Coord.Y).Select(n => n.Text));
        var swatch = (FilledRegionType)doc.GetElement(Drawn().OfType<FilledRegion>().Single().GetTypeId());
        // Swatch type names carry the colour as RRGGBB hex: R 0, G 192, B 0 becomes "00C000"
        // because 192 is C0.
        Assert.Equal(("AQ_Legend_00C000", 192), (swatch.Name, (int)swatch.ForegroundPatternColor.Green));
    }
}

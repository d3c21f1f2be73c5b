/*
 * Checks that beam tops and bottoms are written as a reference level name plus an offset in
 * millimetres. It covers each level mode, rounding to a step, and the cases where nothing can be
 * written. The nested Model builds levels L1, L2 and L3 and one beam in a committed transaction,
 * then calls BeamElevationEngine.CalculateAndWrite over the whole model. Later tests pass the
 * written values to ScanUniqueValues, and its sorted, counted values then drive CreateFilters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static FenbeVel.Tests.StructureModel;

namespace FenbeVel.Tests;

/// <summary>
/// The window's buttons reach BeamElevationEngine; these tests call it on beams between levels
/// L1 (0 mm), L2 (3000 mm) and L3 (6000 mm).
/// </summary>
public class BeamElevationTests
{
    /// <summary>
    /// The level parameters are read as strings and the offset parameters as lengths in mm.
    /// </summary>
    private const string Top = BeamElevationEngine.SpTopParamName, Bottom = BeamElevationEngine.SpBottomParamName;
    private const string TopOffset = BeamElevationEngine.SpTopOffsetParamName, BottomOffset = BeamElevationEngine.SpBottomOffsetParamName;

    private sealed class Model
    {
        public Document Doc = NewDocument();
        public UIDocument UiDoc;
        public Level L1, L2, L3;
        public FamilyInstance Beam;

        public Model(double bottomMm, double topMm, Level associated = null)
        {
            UiDoc = new UIDocument(Doc);
            using var t = new Transaction(Doc, "Model");
            t.Start();
            L1 = Level(Doc, "L1", 0);
            L2 = Level(Doc, "L2", 3000);
            L3 = Level(Doc, "L3", 6000);
            // The beam spans 0-4000 mm in x, with its bottom and top at the given heights.
            Beam = Add(Doc, new FamilyInstance(), BuiltInCategory.OST_StructuralFraming, Box(0, 0, bottomMm, 4000, 300, topMm));
            t.Commit();
        }

        /// <summary>
        /// When no level is given, the id is InvalidElementId; step is the rounding step in mm.
        /// </summary>
        public BeamElevationResult Calculate(BeamLevelMode mode, Level specific = null, int step = 10) =>
            BeamElevationEngine.CalculateAndWrite(UiDoc, new CalculateElevationOptions
            {
                Scope = BeamElevationScope.EntireModel,
                LevelMode = mode,
                SelectedLevelId = specific?.Id ?? ElementId.InvalidElementId,
                RoundStepMm = step,
            });

        public (string, double, string, double) Written() =>
            (Beam.LookupParameter(Top).AsString(), Mm(Beam.LookupParameter(TopOffset)),
             Beam.LookupParameter(Bottom).AsString(), Mm(Beam.LookupParameter(BottomOffset)));
    }

    [Fact]
    public void TopAndBottomAreWrittenRelativeToTheChosenLevel()
    {
        var m = new Model(2900, 3500);

        BeamElevationResult result = m.Calculate(BeamLevelMode.SpecificLevel, m.L2);

        Assert.True(result.Success, result.Message);
        Assert.Equal((1, 1, 0), (result.BeamCount, result.WrittenCount, result.ErrorCount));
        // Against L2 at 3000 mm, the top is 3500 - 3000 = 500 and the bottom is 2900 - 3000 =
        // -100.
        Assert.Equal(("L2", 500.0, "L2", -100.0), m.Written());
    }

    [Theory]
    [InlineData(BeamLevelMode.NearestLevelBelow, "L1", 3500)]
    [InlineData(BeamLevelMode.AssociatedLevel, "L3", -2500)]
    [InlineData(BeamLevelMode.StoryLevelBelow, "L2", 500)]
    public void EachLevelModePicksItsReferenceLevel(BeamLevelMode mode, string level, double topOffsetMm)
    {
        var m = new Model(2900, 3500);
        using (var t = new Transaction(m.Doc, "Reference level"))
        {
            t.Start();
            // The beam's own reference level (L3) wins over its elevation in Associated mode.
            m.Beam.AddParameter(new InternalDefinition { BuiltInParameter = BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM }, StorageType.ElementId).Set(m.L3.Id);
            t.Commit();
        }

        // NearestLevelBelow takes L1 (0 mm), the level under the bottom at 2900, so the top offset
        // is 3500. AssociatedLevel gives 3500 - 6000 = -2500. StoryLevelBelow takes L2 even though
        // the bottom is under it.
        m.Calculate(mode);

        Assert.Equal((level, topOffsetMm), (m.Written().Item1, m.Written().Item2));
    }

    [Fact]
    public void OffsetsAreRoundedToTheStep()
    {
        var m = new Model(1000, 1234.6);

        // With step 50, 1234.6 / 50 = 24.69 rounds to 25, giving 1250; the bottom at 1000 is
        // already a multiple of 50.
        m.Calculate(BeamLevelMode.SpecificLevel, m.L1, step: 50);

        Assert.Equal(("L1", 1250.0, "L1", 1000.0), m.Written());
    }

    [Fact]
    public void AMissingSpecificLevelOrAProjectWithoutLevelsWritesNothing()
    {
        var m = new Model(2900, 3500);
        // Id 42 names no level in this document.
        BeamElevationResult lost = BeamElevationEngine.CalculateAndWrite(m.UiDoc, new CalculateElevationOptions
        {
            Scope = BeamElevationScope.EntireModel,
            LevelMode = BeamLevelMode.SpecificLevel,
            SelectedLevelId = new ElementId(42),
        });

        var bare = NewDocument();
        using (var t = new Transaction(bare, "Beam"))
        {
            t.Start();
            Add(bare, new FamilyInstance(), BuiltInCategory.OST_StructuralFraming, Box(0, 0, 0, 1000, 300, 500));
            t.Commit();
        }
        // This document has a beam but no levels at all.
        BeamElevationResult noLevels = BeamElevationEngine.CalculateAndWrite(new UIDocument(bare), new CalculateElevationOptions { Scope = BeamElevationScope.EntireModel });

        Assert.Equal((false, 0), (lost.Success, lost.WrittenCount));
        // A failed run leaves the beam without even the parameter.
        Assert.Null(m.Beam.LookupParameter(Top));
        Assert.Equal((false, "Dự án không có Level nào để làm tham chiếu."), (noLevels.Success, noLevels.Message));
    }

    [Fact]
    public void ScannedValuesAreLevelPlusRoundedOffsetCountedAndSorted()
    {
        // This beam and the next share top +250 and bottom -30 against L2; the third beam, at
        // 2500-2800, gives -200 and -500.
        var m = new Model(2970, 3250);
        using (var t = new Transaction(m.Doc, "More beams"))
        {
            t.Start();
            Add(m.Doc, new FamilyInstance(), BuiltInCategory.OST_StructuralFraming, Box(5000, 0, 2970, 9000, 300, 3250));
            Add(m.Doc, new FamilyInstance(), BuiltInCategory.OST_StructuralFraming, Box(0, 5000, 2500, 4000, 5300, 2800));
            t.Commit();
        }
        m.Calculate(BeamLevelMode.SpecificLevel, m.L2);

        var top = BeamElevationEngine.ScanUniqueValues(m.UiDoc, BeamElevationScope.EntireModel, Top, TopOffset);
        var bottom = BeamElevationEngine.ScanUniqueValues(m.UiDoc, BeamElevationScope.EntireModel, Bottom, BottomOffset);

        // Values sort by offset number, not by text: "L2-200" comes before "L2+250" and "L2-500"
        // before "L2-30", the reverse of ordinal string order.
        Assert.Equal(new[] { ("L2-200", 1), ("L2+250", 2) }, top.Select(v => (v.Value, v.Count)));
        Assert.Equal(new[] { ("L2-500", 1), ("L2-30", 2) }, bottom.Select(v => (v.Value, v.Count)));
    }

    [Fact]
    public void ExactFiltersMatchLevelNameAndOffsetAndTheNoValueFilterCatchesUnwrittenBeams()
    {
        var m = new Model(2900, 3500);
        View view = null;
        FamilyInstance unwritten = null;
        using (var t = new Transaction(m.Doc, "View"))
        {
            t.Start();
            view = m.Doc.Add(new ViewPlan { Name = "L2" });
            t.Commit();
        }
        m.Calculate(BeamLevelMode.SpecificLevel, m.L2);
        using (var t = new Transaction(m.Doc, "Unwritten beam"))
        {
            t.Start();
            // This beam is placed after the calculation, so it has no written value.
            unwritten = m.Doc.Create.NewFamilyInstance(Line.CreateBound(XYZ.Zero, XYZ.BasisX), Symbol(m.Doc), m.L1, Autodesk.Revit.DB.Structure.StructuralType.Beam);
            t.Commit();
        }
        var values = BeamElevationEngine.ScanUniqueValues(m.UiDoc, BeamElevationScope.EntireModel, Top, TopOffset);

        BeamElevationEngine.CreateFilters(m.Doc, view, Top, TopOffset, values, true);

        var filters = view.GetFilters().Select(id => (ParameterFilterElement)m.Doc.GetElement(id)).ToList();
        // There is one exact filter per scanned value, named with the prefix plus the value, then
        // the NoValue filter.
        Assert.Equal(new[] { "AQ_BeamLevel_TopLevel_L2+500", "AQ_BeamLevel_TopLevel_NoValue" }, filters.Select(f => f.Name));
        Assert.Equal(new[] { true, false }, filters.Select(f => f.Matches(m.Beam)));
        Assert.Equal(new[] { false, true }, filters.Select(f => f.Matches(unwritten)));
    }

    private static FamilySymbol Symbol(Document doc)
    {
        var symbol = Add(doc, new FamilySymbol { Name = "300x500" }, BuiltInCategory.OST_StructuralFraming);
        // A family symbol must be active before instances of it are placed.
        symbol.Activate();
        return symbol;
    }
}

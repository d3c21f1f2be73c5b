/*
 * Checks the LoBan advisor, which rates sizes typed by hand or read from door parameters by palace
 * and proposes the nearest good size. It then previews that size or writes it, optionally onto a
 * duplicated type. The tests also cover the calculator profiles, the planner that groups type
 * writes, and the tolerance used to accept a write. Private view model helpers for number input,
 * spreadsheet export and preview fingerprints are reached through reflection.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class LoBanAdvisorTests
{
    [Fact]
    public void TypedSizesAreRatedAndABadOneGetsTheNearestGoodSize()
    {
        // Source kind 0 takes typed values, so no document is needed.
        var request = new LoBanAdvisorRequest { SourceKind = 0, ManualMmValues = { 800, 2000 }, ManualLabels = { "Width", "Height" } };

        LoBanAdvisorResult result = LoBanAdvisorEngine.Analyze(null, request);

        Assert.True(result.Success);
        Assert.Equal((1, 1), (result.GoodCount, result.BadCount));
        LoBanAdvisorRow width = result.Rows[0], height = result.Rows[1];
        Assert.Equal(("Width", "Nhân Lộc", "Phú Quý", "Good"), (width.Measurement, width.Palace, width.SmallPalace, width.Rating));
        Assert.Equal(("Height", "Thiên Tặc", "Bad"), (height.Measurement, height.Palace, height.Rating));
        // 2000 is bad; the surrounding good sizes are 1892 and 2023, and 2023 is nearer, with a
        // delta of 2023 − 2000 = 23.
        Assert.Equal((1892, 2023, 2023, 23), (height.LowerMm, height.UpperMm, height.NearestMm, height.DeltaMm));
    }

    private static (Document doc, FamilySymbol type, FamilyInstance door, FamilyInstance other) TwoDoors(double widthMm)
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        FamilySymbol type = doc.Add(new FamilySymbol { Name = "D900", Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Doors) });
        // Width is set on the type, so both instances share it.
        MaterialDoorModel.LengthMm(type, "Width", widthMm);
        FamilyInstance door = doc.Add(new FamilyInstance { Name = "Door", Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Doors), TypeId = type.Id });
        FamilyInstance other = doc.Add(new FamilyInstance { Name = "Door", Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Doors), TypeId = type.Id });
        t.Commit();
        return (doc, type, door, other);
    }

    /// <summary>
    /// Revit stores lengths in feet; multiplying by 304.8 gives millimetres.
    /// </summary>
    private static double WidthMm(Element type) => type.LookupParameter("Width").AsDouble() * 304.8;

    [Fact]
    public void ADoorOpeningIsRatedThenPreviewedAndWrittenOnADuplicatedType()
    {
        var (doc, type, door, other) = TwoDoors(2000);

        LoBanAdvisorResult analysis = LoBanAdvisorEngine.Analyze(doc, new LoBanAdvisorRequest
        {
            SourceKind = 2, ScopeKind = 0, ElementIdValues = { door.Id.Value, doc.ActiveView?.Id.Value ?? 0 }, AnalyzeHeight = false
        });
        LoBanAdvisorRow row = Assert.Single(analysis.Rows);
        // Both instances use the type, so writing the type parameter affects 2 of them.
        Assert.Equal(("Bad", "Width", true, true, 2, true), (row.Rating, row.ParameterName, row.IsTypeParameter, row.CanApply, row.AffectedInstanceCount, row.IsSelected));

        var apply = new LoBanAdvisorRequest
        {
            SourceKind = 2, DuplicateType = true, PreviewOnly = true,
            ApplyRows = { new LoBanAdvisorApplyRow { ElementIdValue = door.Id.Value, ParameterName = row.ParameterName, IsTypeParameter = true, TargetMm = row.NearestMm } }
        };
        // A preview reports what would change and be duplicated but leaves the model untouched.
        LoBanAdvisorResult preview = LoBanAdvisorEngine.Apply(doc, apply);
        Assert.Equal((true, 1, 1), (preview.Success, preview.ChangedCount, preview.TypesDuplicated));
        Assert.Equal(2000, WidthMm(type), 6);

        apply.PreviewOnly = false;
        LoBanAdvisorResult written = LoBanAdvisorEngine.Apply(doc, apply);
        Assert.True(written.Success, written.Message);
        Element newType = doc.GetElement(door.GetTypeId());
        // The duplicate is named from the old type name, "LB" and the target in millimetres.
        Assert.Equal("D900 LB 2023", newType.Name);
        Assert.Equal(2023, WidthMm(newType), 6);
        // The other door keeps the original type at 2000.
        Assert.Equal((type.Id, 2000.0), (other.GetTypeId(), Math.Round(WidthMm(type), 6)));
    }

    [Fact]
    public void WithoutDuplicationDifferingTargetsOnOneTypeKeepTheFirst()
    {
        var (doc, type, door, other) = TwoDoors(2000);
        // Both rows target the same type parameter with different values.
        var apply = new LoBanAdvisorRequest
        {
            SourceKind = 2, DuplicateType = false,
            ApplyRows =
            {
                new LoBanAdvisorApplyRow { ElementIdValue = door.Id.Value, ParameterName = "Width", IsTypeParameter = true, TargetMm = 2023 },
                new LoBanAdvisorApplyRow { ElementIdValue = other.Id.Value, ParameterName = "Width", IsTypeParameter = true, TargetMm = 2100 },
            }
        };

        // Without duplication the first target wins, both rows are counted as changed, and the
        // clash raises a single warning.
        LoBanAdvisorResult written = LoBanAdvisorEngine.Apply(doc, apply);

        Assert.Equal(2, written.ChangedCount);
        Assert.Single(written.Warnings);
        Assert.Equal(2023, WidthMm(type), 6);
        Assert.Equal(type.Id, door.GetTypeId());
    }

    [Fact]
    public void AMissingParameterIsUnsupportedAndCannotBeApplied()
    {
        var (doc, _, door, _) = TwoDoors(2000);

        // The door has no "Clear Width" parameter.
        LoBanAdvisorResult analysis = LoBanAdvisorEngine.Analyze(doc, new LoBanAdvisorRequest
        {
            SourceKind = 2, ElementIdValues = { door.Id.Value }, WidthParameterName = "Clear Width", AnalyzeHeight = false
        });

        LoBanAdvisorRow row = Assert.Single(analysis.Rows);
        Assert.Equal(("Unsupported", false), (row.Rating, row.CanApply));
        Assert.Equal(1, analysis.UnsupportedCount);
        // Applying to a parameter the door lacks counts as a failure.
        Assert.Equal(1, LoBanAdvisorEngine.Apply(doc, new LoBanAdvisorRequest
        {
            ApplyRows = { new LoBanAdvisorApplyRow { ElementIdValue = door.Id.Value, ParameterName = "Clear Width", TargetMm = 2023 } }
        }).FailedCount);
    }

    [Fact]
    public void TheRulersFindPalacesBoundariesAndRejectSizesThatAreNotPositive()
    {
        // 1892 is the lower good size found above; it rates as good but sits on a boundary, which
        // the advisor reports as "Boundary".
        AQLoBanAnalysis edge = AQLoBanCalculator.Analyze(1892, AQLoBanProfileKind.ClearOpening);
        Assert.Equal((true, true, "Nhân Lộc"), (edge.IsGood, edge.IsBoundary, edge.PalaceName));
        Assert.Equal("Boundary", LoBanAdvisorEngine.Analyze(null, new LoBanAdvisorRequest { ManualMmValues = { 1892 } }).Rows[0].Rating);

        // 429 × 2 + 10 = 868 mm under the Building profile.
        AQLoBanAnalysis building = AQLoBanCalculator.Analyze(429 * 2 + 10, AQLoBanProfileKind.Building);
        Assert.Equal(("Tài", "Tài Đức", true), (building.PalaceName, building.SmallPalaceName, building.IsGood));
        // AnalyzeFeet takes feet, so 388 / 304.8 ft is 388 mm; the Memorial profile reports a 388
        // mm cycle.
        Assert.Equal(388, AQLoBanCalculator.AnalyzeFeet(388 / 304.8, AQLoBanProfileKind.Memorial).CycleMm);
        Assert.Equal("Đinh", AQLoBanCalculator.AnalyzeFeet(388 / 304.8, AQLoBanProfileKind.Memorial).PalaceName);

        // Zero, NaN and negative sizes fail; in advisor rows a negative size is rated "Invalid".
        Assert.False(AQLoBanCalculator.Analyze(0, AQLoBanProfileKind.ClearOpening).Success);
        Assert.False(AQLoBanCalculator.Analyze(double.NaN, AQLoBanProfileKind.ClearOpening).Success);
        Assert.Equal("Invalid", LoBanAdvisorEngine.Analyze(null, new LoBanAdvisorRequest { ManualMmValues = { -5 } }).Rows[0].Rating);
    }

    [Fact]
    public void ThePlannerGroupsTypeWritesAndDropsNoOps()
    {
        // All three items write Width on type 9; the third is only 0.3 mm from its target.
        var items = new List<AQLoBanApplyItem>
        {
            new() { ElementIdValue = 1, TypeIdValue = 9, IsTypeParameter = true, CurrentMm = 1990, TargetMm = 2000, ParameterName = "Width" },
            new() { ElementIdValue = 2, TypeIdValue = 9, IsTypeParameter = true, CurrentMm = 1990, TargetMm = 2100, ParameterName = "Width" },
            new() { ElementIdValue = 3, TypeIdValue = 9, IsTypeParameter = true, CurrentMm = 2099.7, TargetMm = 2100, ParameterName = "Width" },
        };

        // Without duplication the first two items merge into one conflicting group that keeps the
        // first target, 2000.
        AQLoBanApplyGroup shared = Assert.Single(AQLoBanApplyPlanner.Group(items.Take(2).ToList(), false));
        Assert.True(shared.HasConflict);
        Assert.Equal(2000, Assert.Single(shared.Values).TargetMm);
        // With duplication the three items form two groups.
        Assert.Equal(2, AQLoBanApplyPlanner.Group(items, true).Count);
        // A read-back within 0.5 mm of the target is accepted, one 0.7 mm off is not, and a false
        // first argument is never accepted.
        Assert.True(AQLoBanWriteVerifier.IsAccepted(true, 2000, 2000.5));
        Assert.False(AQLoBanWriteVerifier.IsAccepted(true, 2000, 2000.7));
        Assert.False(AQLoBanWriteVerifier.IsAccepted(false, 2000, 2000));
    }

    [Fact]
    public void TypedCommasCsvFormulasAndThePreviewFingerprint()
    {
        var values = new List<double>();
        var labels = new List<string>();
        // "2,5" is read with a comma decimal as 2.5, while "0" and "abc" are both dropped.
        foreach (string text in new[] { "2,5", "0", "abc" })
            BareViewModel.CallStatic(typeof(LoBanAdvisorViewModel), "TryAddMm", text, values, labels, "Width");
        Assert.Equal(new[] { 2.5 }, values);

        // A leading "=" gets an apostrophe in front of it, and the leading space is kept.
        Assert.Equal(" '=A1", BareViewModel.CallStatic(typeof(LoBanAdvisorViewModel), "NeutralizeSpreadsheetFormula", " =A1"));
        Assert.Equal("Door", BareViewModel.CallStatic(typeof(LoBanAdvisorViewModel), "NeutralizeSpreadsheetFormula", "Door"));

        var a = new LoBanAdvisorApplyRow { ElementIdValue = 1, Measurement = "Width", TargetMm = 2023 };
        var b = new LoBanAdvisorApplyRow { ElementIdValue = 2, Measurement = "Width", TargetMm = 2023 };
        string Fingerprint(params LoBanAdvisorApplyRow[] rows) =>
            (string)BareViewModel.CallStatic(typeof(LoBanAdvisorViewModel), "BuildApplyFingerprint", rows.ToList(), true, 0);
        // The fingerprint ignores row order but changes with the flag passed in.
        Assert.Equal(Fingerprint(a, b), Fingerprint(b, a));
        Assert.NotEqual(Fingerprint(a, b), (string)BareViewModel.CallStatic(typeof(LoBanAdvisorViewModel), "BuildApplyFingerprint", new List<LoBanAdvisorApplyRow> { a, b }, false, 0));
    }
}

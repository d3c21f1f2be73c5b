/*
 * Tests copying values onto doors and windows according to a parameter on the wall that hosts
 * them. Each scenario builds walls with a text Fire Rating and hosted instances, then drives
 * BuildPreview and Execute with a rule. Each condition in that rule matches a wall value and
 * supplies target values for doors and windows. Other tests cover how conditions compare text and
 * numbers and which parameters are offered as targets.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class WallHostSyncTests
{
    /// <summary>
    /// Creates a wall with a text Fire Rating parameter, the wall value every rule in these tests
    /// reads.
    /// </summary>
    private static Wall WallWith(Document doc, string fireRating)
    {
        Wall wall = doc.Add(new Wall { Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Walls) });
        MaterialDoorModel.Text(wall, "Fire Rating", fireRating);
        return wall;
    }

    /// <summary>
    /// Creates an instance of the category hosted by the wall. Without a type id it has no type, so
    /// only the parameters later added to the instance exist on it.
    /// </summary>
    private static FamilyInstance Hosted(Document doc, Wall wall, BuiltInCategory category, ElementId typeId = null) =>
        doc.Add(new FamilyInstance { Category = MaterialDoorModel.Cat(category), Host = wall, TypeId = typeId ?? ElementId.InvalidElementId });

    /// <summary>
    /// Builds a rule that reads the wall's text Fire Rating. The door or window option may be null
    /// for a side a test doesn't sync.
    /// </summary>
    private static WallHostSyncRequest Request(ScanScope scope, WallHostParameterOption door, WallHostParameterOption window, params WallHostSyncCondition[] conditions) => new()
    {
        Scope = scope,
        Rule = new WallHostSyncRule
        {
            WallParameter = new WallHostParameterOption { Name = "Fire Rating", StorageType = StorageType.String },
            DoorParameter = door,
            WindowParameter = window,
            Conditions = conditions
        }
    };

    [Fact]
    public void HostedWindowsTakeTheValueOfTheirWallsRule()
    {
        var doc = new Document();
        FamilyInstance onRated, onOther;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            onRated = Hosted(doc, WallWith(doc, "EI60"), BuiltInCategory.OST_Windows);
            onOther = Hosted(doc, WallWith(doc, "EI30"), BuiltInCategory.OST_Windows);
            MaterialDoorModel.Text(onRated, "Glazing", "Clear");
            MaterialDoorModel.Text(onOther, "Glazing", "Clear");
            t.Commit();
        }
        // The expected value " ei60 " matches "EI60" once it is trimmed and compared without
        // regard to case, so only the window on the EI60 wall is matched.
        var request = Request(ScanScope.AllDocument, null, new WallHostParameterOption { Name = "Glazing", StorageType = StorageType.String },
            new WallHostSyncCondition { WallExpectedValue = " ei60 ", WindowTargetValue = "Fire glass" });

        WallHostSyncPreviewResult preview = WallHostSyncEngine.BuildPreview(doc, request);
        // Two walls are scanned and one matches and is ready; the unmatched wall counts as a
        // warning rather than an error.
        Assert.Equal("Walls: 2 | Matched: 1 | Ready: 1 | Warning: 1 | Error: 0", preview.Summary);
        WallHostSyncExecutionResult result = WallHostSyncEngine.Execute(doc, request);

        Assert.Equal("Doors: 0 updated, 0 skipped | Windows: 1 updated, 0 skipped | Errors: 0", result.Summary);
        Assert.Equal("Fire glass", onRated.LookupParameter("Glazing").AsString());
        Assert.Equal("Clear", onOther.LookupParameter("Glazing").AsString());
        // After Execute, the matched row's current value equals its target, so a second preview
        // reports it as already synced.
        Assert.Equal("Already synced", WallHostSyncEngine.BuildPreview(doc, request).Rows.Single(r => r.IsRuleMatched).StatusText);
    }

    [Fact]
    public void ATypeTargetIsWrittenOnceAndValuesThatDoNotFitAreErrors()
    {
        var doc = new Document();
        FamilySymbol doorType;
        FamilyInstance missing;
        Wall wall;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            wall = WallWith(doc, "60");
            doorType = doc.Add(new FamilySymbol { Name = "D1", Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Doors) });
            // The door type carries an integer Rating starting at 0, and the option marks it as a
            // type parameter.
            doorType.AddParameter(new InternalDefinition { Name = "Rating" }, StorageType.Integer).Set(0);
            Hosted(doc, wall, BuiltInCategory.OST_Doors, doorType.Id);
            Hosted(doc, wall, BuiltInCategory.OST_Doors, doorType.Id);
            // This window has no type and was given no Glazing parameter, which makes it the
            // missing-parameter case.
            missing = Hosted(doc, wall, BuiltInCategory.OST_Windows);
            t.Commit();
        }
        var door = new WallHostParameterOption { Name = "Rating", IsTypeParameter = true, StorageType = StorageType.Integer };
        var window = new WallHostParameterOption { Name = "Glazing", StorageType = StorageType.String };

        // "60.0" matches the wall text "60" because the two are compared as numbers.
        var fits = Request(ScanScope.Selection, door, window, new WallHostSyncCondition { WallExpectedValue = "60.0", DoorTargetValue = "2", WindowTargetValue = "EI" });
        // Selection scope reads SelectedElementIds. Selecting the wall gives one row whose details
        // list each hosted opening.
        WallHostSyncRow row = WallHostSyncEngine.BuildPreview(doc, new WallHostSyncRequest { Scope = ScanScope.Selection, SelectedElementIds = new[] { wall.Id }, Rule = fits.Rule }).Rows.Single();
        // The doors are ready but the window lacks its parameter, so the wall's row is a partial
        // warning.
        Assert.Equal(("Warning", "Partial"), (row.StatusBucket, row.StatusText));
        Assert.Equal("Window parameter missing", row.Details.Single(d => d.Id == missing.Id).StatusText);

        WallHostSyncExecutionResult result = WallHostSyncEngine.Execute(doc, new WallHostSyncRequest { Scope = ScanScope.AllDocument, Rule = fits.Rule });
        // Both doors count as updated even though they share one type, whose Rating becomes 2. The
        // parameterless window is counted as skipped, not as an error.
        Assert.Equal((2, 1, 0), (result.UpdatedDoors, result.SkippedWindows, result.ErrorCount));
        Assert.Equal(2, doorType.LookupParameter("Rating").AsInteger());

        // "two" cannot be stored in an integer parameter. The preview flags the row as an error,
        // and Execute skips both doors as two errors, leaving Rating at 2.
        var wrong = Request(ScanScope.AllDocument, door, null, new WallHostSyncCondition { WallExpectedValue = "60", DoorTargetValue = "two" });
        Assert.Equal("Error", WallHostSyncEngine.BuildPreview(doc, wrong).Rows.Single().StatusBucket);
        result = WallHostSyncEngine.Execute(doc, wrong);
        Assert.Equal((0, 2, 2), (result.UpdatedDoors, result.SkippedDoors, result.ErrorCount));
        Assert.Equal(2, doorType.LookupParameter("Rating").AsInteger());
    }

    [Fact]
    public void ConditionsMatchNumbersAsNumbersAndHonourTheOperator()
    {
        // A null operator is expected to read back as "=", and the expected value is trimmed when
        // assigned.
        var condition = new WallHostSyncCondition { WallExpectedValue = " 2400 ", Operator = null };
        Assert.Equal(("2400", "="), (condition.WallExpectedValue, condition.Operator));
        // 2400 and 2400.0 are equal when compared as numbers, so "=" matches and the not-equal
        // operator does not.
        Assert.True(WallHostSyncEngine.Matches(condition, "2400.0"));
        condition.Operator = "≠";
        Assert.False(WallHostSyncEngine.Matches(condition, "2400.0"));
        condition.Operator = "contains";
        // "contains" matches the expected value as a substring of the wall's value.
        Assert.True(WallHostSyncEngine.Matches(condition, "H2400-A"));
        // Inner spaces are not ignored, so "EI 60" does not equal "EI60".
        Assert.False(WallHostSyncEngine.Matches(new WallHostSyncCondition { WallExpectedValue = "EI60" }, "EI 60"));
    }

    [Fact]
    public void TargetChoicesAreWritableTextOrNumbersOfTheSelectedOpenings()
    {
        var doc = new Document();
        Wall wall;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            wall = WallWith(doc, "EI60");
            FamilySymbol type = doc.Add(new FamilySymbol { Name = "W1", Category = MaterialDoorModel.Cat(BuiltInCategory.OST_Windows) });
            MaterialDoorModel.Text(type, "Glazing", "Clear");
            FamilyInstance window = Hosted(doc, wall, BuiltInCategory.OST_Windows, type.Id);
            MaterialDoorModel.Text(window, "Mark", "W-1");
            // Tag is read-only and Frame is a material parameter, so neither is writable text or a
            // writable number.
            MaterialDoorModel.Text(window, "Tag", "x").IsReadOnly = true;
            MaterialDoorModel.MaterialParam(window, "Frame", ElementId.InvalidElementId);
            // Other sits on a window hosted by a second wall, outside the selection below.
            MaterialDoorModel.Text(Hosted(doc, WallWith(doc, "EI30"), BuiltInCategory.OST_Windows), "Other", "y");
            t.Commit();
        }

        // With the flag set and only the first wall selected, just the writable text parameters of
        // its window are offered, each labelled TYPE or INST and with its storage kind.
        var options = WallHostSyncEngine.CollectParameterOptions(doc, BuiltInCategory.OST_Windows, true, new List<ElementId> { wall.Id }).ToList();

        Assert.Equal(new[] { "Glazing [TYPE] [Text]", "Mark [INST] [Text]" }, options.Select(o => o.DisplayName));
        // With the flag off and nothing selected, every window parameter name is expected in name
        // order, including the read-only, material and other-wall ones.
        Assert.Equal(new[] { "Frame", "Glazing", "Mark", "Other", "Tag" },
            WallHostSyncEngine.CollectParameterOptions(doc, BuiltInCategory.OST_Windows, false, new List<ElementId>()).Select(o => o.Name));
    }
}

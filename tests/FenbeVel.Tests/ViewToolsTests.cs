/*
 * Tests the view and revision tools against an in-memory Document. Each command is run through a
 * small subclass that forwards to its ExecuteCommand. Model creates the floor plan "Level 1", lets
 * the test add elements inside one committed transaction, then makes that plan the active view and
 * wraps the document in a UIApplication. The tests then check what each tool changes: per-view
 * hidden state of links, imports and wall openings; crop visibility and overrides; which views,
 * templates and filters purge lists and deletes; filter overrides copied between views; and the
 * edit tracking and write-back of revision cloud rows.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel.Tests;

/// <summary>The "01. Views &amp; Revisions" tools other than Viewport Sync and Presentation Styler.</summary>
public class ViewToolsTests
{
    /// <summary>
    /// Run forwards to the inherited ExecuteCommand, so a test can drive a command with the
    /// UIApplication that Model builds.
    /// </summary>
    private sealed class HideLinks : HiddenAllRevitLinkCmd { public Result Run(UIApplication app) => ExecuteCommand(app); }
    private sealed class ShowLinks : UnHiddenAllRevitLinkCmd { public Result Run(UIApplication app) => ExecuteCommand(app); }
    private sealed class ToggleImports : ImportLinkVisibilityCmd { public Result Run(UIApplication app) => ExecuteCommand(app); }
    private sealed class ToggleOpenings : VisibilityWallsOpeningCmd { public Result Run(UIApplication app) => ExecuteCommand(app); }
    private sealed class CropOverride : OverrideCropViewCmd { public Result Run(UIApplication app) => ExecuteCommand(app); }
    private sealed class QuickCrop : QuickCropViewCmd { public Result Run(UIApplication app) => ExecuteCommand(app); }

    /// <summary>A document whose active view is the floor plan "Level 1"; build adds elements in one transaction.</summary>
    private static (Document doc, UIApplication app, ViewPlan view) Model(Action<Document, ViewPlan> build = null)
    {
        var doc = new Document();
        ViewPlan view;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            view = doc.Add(new ViewPlan { Name = "Level 1", ViewType = ViewType.FloorPlan });
            // Everything the test builds goes into this same transaction, which commits before the
            // view becomes active.
            build?.Invoke(doc, view);
            t.Commit();
        }
        // The active view is set after the commit, so the commands find "Level 1" as the view they
        // act on.
        doc.ActiveView = view;
        return (doc, new UIApplication { ActiveUIDocument = new UIDocument(doc) }, view);
    }

    /// <summary>
    /// Looks up a category by its built-in id alone, without passing a document.
    /// </summary>
    private static Category Cat(BuiltInCategory bic) => Category.GetCategory(null, bic);

    [Fact]
    public void HiddenAllRevitLinkHidesEveryLinkInTheActiveView()
    {
        RevitLinkInstance a = null, b = null;
        var (doc, app, view) = Model((d, v) =>
        {
            a = d.Add(new RevitLinkInstance());
            b = d.Add(new RevitLinkInstance());
            // Link b is already hidden, so the command must also succeed on a link whose state
            // needs no change.
            v.HideElements(new[] { b.Id });
        });

        Assert.Equal(Result.Succeeded, new HideLinks().Run(app));
        Assert.True(a.IsHidden(view));
        Assert.True(b.IsHidden(view));
    }

    [Fact]
    public void UnHiddenAllRevitLinkShowsTheLinksAgainAndNothingElse()
    {
        RevitLinkInstance link = null;
        Wall wall = null;
        var (doc, app, view) = Model((d, v) =>
        {
            link = d.Add(new RevitLinkInstance());
            wall = d.Add(new Wall { Category = Cat(BuiltInCategory.OST_Walls) });
            // The wall is hidden as well, so the test can prove that unhiding touches links only.
            v.HideElements(new[] { link.Id, wall.Id });
        });

        Assert.Equal(Result.Succeeded, new ShowLinks().Run(app));
        Assert.False(link.IsHidden(view));
        Assert.True(wall.IsHidden(view));
    }

    [Fact]
    public void ToggleVisibilityImportFlipsTheImportCategoriesOfTheActiveViewOnly()
    {
        ViewPlan other = null;
        // A second plan shows that only the active view's import categories are flipped.
        var (doc, app, view) = Model((d, v) => other = d.Add(new ViewPlan { Name = "Level 2", ViewType = ViewType.FloorPlan }));

        new ToggleImports().Run(app);
        Assert.True(view.AreImportCategoriesHidden);
        Assert.False(other.AreImportCategoriesHidden);
        // A second run flips the active view back, so the command toggles rather than only hides.
        new ToggleImports().Run(app);
        Assert.False(view.AreImportCategoriesHidden);
    }

    [Fact]
    public void VisibilityWallsOpeningSwapsEachWallOpeningOnItsOwnState()
    {
        Opening shown = null, hidden = null, floorOpening = null;
        var (doc, app, view) = Model((d, v) =>
        {
            shown = d.Add(new Opening { Category = Cat(BuiltInCategory.OST_SWallRectOpening) });
            hidden = d.Add(new Opening { Category = Cat(BuiltInCategory.OST_SWallRectOpening) });
            floorOpening = d.Add(new Opening { Category = Cat(BuiltInCategory.OST_FloorOpening) });
            // One wall opening starts hidden and one shown; each must end in the opposite state.
            // The floor opening is outside the wall-opening category and must stay as it was.
            v.HideElements(new[] { hidden.Id });
        });

        Assert.Equal(Result.Succeeded, new ToggleOpenings().Run(app));
        Assert.True(shown.IsHidden(view));
        Assert.False(hidden.IsHidden(view));
        Assert.False(floorOpening.IsHidden(view));
    }

    [Fact]
    public void ViewCropOverrideShowsTheCropAndGivesItsRegionTheGreyDashedLine()
    {
        LinePatternElement pattern = null;
        Element region = null;
        var (doc, app, view) = Model((d, v) =>
        {
            d.Add(new LinePatternElement { Name = "Dash" });
            // Two patterns exist, and the assertion requires the one named "3HA03", so the command
            // picks the pattern by that exact name.
            pattern = d.Add(new LinePatternElement { Name = "3HA03" });
            // The crop boundary element is owned by the view and carries the view's name.
            region = d.Add(new Element { Name = "Level 1", OwnerViewId = v.Id, Category = Cat(BuiltInCategory.OST_CropBoundary) });
        });

        Assert.Equal(Result.Succeeded, new CropOverride().Run(app));

        Assert.True(view.CropBoxVisible);
        OverrideGraphicSettings ogs = view.GetElementOverrides(region.Id);
        // The region's projection lines must be grey 80, 80, 80.
        Assert.Equal((80, 80, 80), (ogs.ProjectionLineColor.Red, ogs.ProjectionLineColor.Green, ogs.ProjectionLineColor.Blue));
        Assert.Equal(pattern.Id, ogs.ProjectionLinePatternId);
    }

    [Fact]
    public void ViewCropOverrideIsCancelledWithoutTheLinePatternAndChangesNothing()
    {
        // No line pattern is added, so the command must return Cancelled before it turns the crop
        // on.
        var (doc, app, view) = Model((d, v) => d.Add(new Element { Name = "Level 1", OwnerViewId = v.Id, Category = Cat(BuiltInCategory.OST_CropBoundary) }));

        Assert.Equal(Result.Cancelled, new CropOverride().Run(app));
        Assert.False(view.CropBoxVisible);
    }

    [Fact]
    public void QuickCropViewLeavesTheViewAsItWasWhenThePickIsCancelled()
    {
        // The crop box is set up front, so the test can check afterwards that its extent survived
        // the cancelled run.
        var (doc, app, view) = Model((d, v) => v.CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 10, 1) });

        // The cancelled pick surfaces as OperationCanceledException out of Run; the command does
        // not turn it into a Result.
        Assert.Throws<Autodesk.Revit.Exceptions.OperationCanceledException>(() => new QuickCrop().Run(app));

        Assert.False(view.CropBoxActive);
        Assert.False(view.GetCropRegionShapeManager().ShapeSet);
        Assert.Equal(new XYZ(10, 10, 1).ToString(), view.CropBox.Max.ToString());
        // IsModifiable being false shows that no transaction was left open after the exception.
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void PurgeViewListsStandardViewsTemplatesAndFiltersAndDeletesTheTickedOnes()
    {
        ViewPlan keep = null, purge = null;
        ParameterFilterElement filter = null;
        var (doc, app, active) = Model((d, v) =>
        {
            keep = d.Add(new ViewPlan { Name = "Level 2", ViewType = ViewType.FloorPlan });
            purge = d.Add(new ViewPlan { Name = "Level 3", ViewType = ViewType.FloorPlan });
            d.Add(new ViewDrafting { Name = "Detail", ViewType = ViewType.DraftingView });
            d.Add(new View { Name = "Legend", ViewType = ViewType.Legend });
            // A drafting view, a legend, a project-browser view and a template are added next to
            // the plans, and none of them may appear among the basic views.
            d.Add(new View { Name = "Browser", ViewType = ViewType.ProjectBrowser });
            d.Add(new ViewPlan { Name = "Plan template", ViewType = ViewType.FloorPlan, IsTemplate = true });
            filter = ParameterFilterElement.Create(d, "Walls only", new[] { new ElementId(BuiltInCategory.OST_Walls) });
        });

        // The active "Level 1" is absent too, so BasicViews leaves out the view the tool runs
        // from.
        Assert.Equal(new[] { "Level 2", "Level 3" }, PureViewModel.BasicViews(doc).Select(v => v.Name));
        Assert.Equal(new[] { "Plan template" }, AQViewUtils.CollectTemplates(doc).Select(v => v.Name));
        Assert.Equal(new[] { filter.Id }, AQCollectorUtils.Collect<ParameterFilterElement>(doc).Select(f => f.Id));

        // Deleting a view and a filter in one call shows that mixed element kinds share one
        // deletion.
        PureViewModel.DeleteElements(doc, new List<ElementId> { purge.Id, filter.Id }, "Delete Standard Views");

        Assert.Null(doc.GetElement(purge.Id));
        Assert.Null(doc.GetElement(filter.Id));
        Assert.Same(keep, doc.GetElement(keep.Id));
        // The deletion's transaction must be closed again when DeleteElements returns.
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void CopyFilterViewCopiesTheTickedFiltersOverridesOfTheActiveViewOntoTheTickedViews()
    {
        ParameterFilterElement walls = null, doors = null;
        ViewPlan bare = null, withFilter = null;
        var red = new Color(255, 0, 0);
        var (doc, app, active) = Model((d, v) =>
        {
            walls = ParameterFilterElement.Create(d, "Walls", new[] { new ElementId(BuiltInCategory.OST_Walls) });
            doors = ParameterFilterElement.Create(d, "Doors", new[] { new ElementId(BuiltInCategory.OST_Doors) });
            v.AddFilter(walls.Id);
            // On the active view, Walls carries red lines of weight 5, while Doors is added with
            // default overrides.
            v.SetFilterOverrides(walls.Id, new OverrideGraphicSettings().SetProjectionLineColor(red).SetProjectionLineWeight(5));
            v.AddFilter(doors.Id);
            bare = d.Add(new ViewPlan { Name = "Level 2", ViewType = ViewType.FloorPlan });
            withFilter = d.Add(new ViewPlan { Name = "Level 3", ViewType = ViewType.FloorPlan });
            withFilter.AddFilter(doors.Id);
            withFilter.AddFilter(walls.Id);
            // Level 3 already has Doors then Walls, with a weight-9 Walls override, to show how an
            // existing filter is handled.
            withFilter.SetFilterOverrides(walls.Id, new OverrideGraphicSettings().SetProjectionLineWeight(9));
            d.Add(new ViewDrafting { Name = "Detail", ViewType = ViewType.DraftingView });
            d.Add(new ViewSheet { Name = "Plans", SheetNumber = "A101", ViewType = ViewType.DrawingSheet });
            d.Add(new ViewSchedule { Name = "Door Schedule", ViewType = ViewType.Schedule });
        });

        var model = new CopyViewFilterModel(app.ActiveUIDocument);
        // The active view, the drafting view, the sheet and the schedule are all left out; only
        // the other floor plans are offered.
        Assert.Equal(new[] { "Level 2", "Level 3" }, model.listViewBasic.Select(v => v.Name));
        // Filters are listed in creation order, so index 0 is Walls.
        Assert.Equal(new[] { "Walls", "Doors" }, model.listFilterAll.Select(f => f.Name));
        foreach (var v in model.listViewBasic) v.IsSelected = true;
        // Only Walls is ticked, so Doors must not be copied onto Level 2.
        model.listFilterAll[0].IsSelected = true;

        CopyViewFilterModel.CopyFilters(doc, active, model.listViewBasic.Where(v => v.IsSelected).ToList(),
            model.listFilterAll.Where(f => f.IsSelected).ToList());

        Assert.Equal(new[] { walls.Id }, bare.GetFilters());
        // The existing filter order is kept; Walls is not added a second time.
        Assert.Equal(new[] { doors.Id, walls.Id }, withFilter.GetFilters());
        foreach (View v in new View[] { bare, withFilter })
        {
            OverrideGraphicSettings copied = v.GetFilterOverrides(walls.Id);
            // Level 3's weight-9 override is replaced by the active view's weight 5 and red
            // colour.
            Assert.Equal(5, copied.ProjectionLineWeight);
            Assert.Equal(255, copied.ProjectionLineColor.Red);
        }
    }

    [Fact]
    public void RevisionCloudRowTracksEditsAndSyncMakesTheWrittenValuesItsOriginals()
    {
        RevisionCloud cloud = null;
        var (doc, app, view) = Model((d, v) =>
        {
            // The revision's sequence 2, number "B" and description appear as the row's Sequence,
            // Name and Description.
            var revision = d.Add(new Revision { SequenceNumber = 2, RevisionNumber = "B", Description = "Issue", RevisionDate = "2026-01-05" });
            var sheet = d.Add(new ViewSheet { Name = "Plans", SheetNumber = "A101", ViewType = ViewType.DrawingSheet });
            cloud = d.Add(new RevisionCloud { RevisionId = revision.Id, OwnerViewId = sheet.Id });
            cloud.AddParameter(new InternalDefinition { Name = "Mark", BuiltInParameter = BuiltInParameter.ALL_MODEL_MARK }, StorageType.String).Set("M1");
            // Comments starts empty, so a later non-empty value counts as a change.
            cloud.AddParameter(new InternalDefinition { Name = "Comments", BuiltInParameter = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS }, StorageType.String).Set("");
        });

        var row = new RevisionCloudExtension(cloud, doc);
        // A cloud drawn directly on a sheet has no view, so ViewName is "<None>" and SheetName
        // joins the sheet's number and name.
        Assert.Equal(("2", "B", "Issue", "<None>", "A101 - Plans"), (row.Sequence, row.Name, row.Description, row.ViewName, row.SheetName));
        row.Mark = "M2";
        Assert.True(row.IsMarkModified);
        // Setting Mark back to its original value clears the flag, so modification is judged by
        // comparing values, not by whether a setter ran.
        row.Mark = "M1";
        Assert.False(row.IsMarkModified);
        row.Mark = "M2";
        row.Comments = "checked";

        // WriteClouds writes the row's edited Mark and Comments onto the cloud's parameters.
        RevisionCloudModel.WriteClouds(doc, new List<RevisionCloudExtension> { row });

        Assert.Equal("M2", cloud.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        Assert.Equal("checked", cloud.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
        // Clear Changes restores OriginalMark/OriginalComments: they must now be the synced values.
        Assert.False(row.IsMarkModified || row.IsCommentsModified);
        Assert.Equal(("M2", "checked"), (row.OriginalMark, row.OriginalComments));
    }

    [Fact]
    public void RevisionCloudInAViewTakesTheViewsSheetNumberOrNone()
    {
        RevisionCloud placed = null, loose = null;
        var (doc, app, view) = Model((d, v) =>
        {
            // A view's "Sheet Number" parameter supplies the sheet for clouds inside it.
            v.AddParameter(new InternalDefinition { Name = "Sheet Number", BuiltInParameter = BuiltInParameter.VIEWPORT_SHEET_NUMBER }, StorageType.String).Set("A102");
            var unplaced = d.Add(new ViewPlan { Name = "Level 2", ViewType = ViewType.FloorPlan });
            // "---" stands for a view that is on no sheet, and the row must turn it into "<None>".
            unplaced.AddParameter(new InternalDefinition { Name = "Sheet Number", BuiltInParameter = BuiltInParameter.VIEWPORT_SHEET_NUMBER }, StorageType.String).Set("---");
            placed = d.Add(new RevisionCloud { OwnerViewId = v.Id });
            loose = d.Add(new RevisionCloud { OwnerViewId = unplaced.Id });
        });

        var onSheet = new RevisionCloudExtension(placed, doc);
        var notPlaced = new RevisionCloudExtension(loose, doc);

        // For a cloud in a view, SheetName is the sheet number alone, without a sheet name.
        Assert.Equal(("Level 1", "A102"), (onSheet.ViewName, onSheet.SheetName));
        Assert.Equal(("Level 2", "<None>"), (notPlaced.ViewName, notPlaced.SheetName));
        // The cloud has no revision and no Mark parameter, so both values come back null rather
        // than empty.
        Assert.Null(onSheet.Sequence);
        Assert.Null(onSheet.Mark);
    }
}

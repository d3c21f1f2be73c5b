/*
 * Tests the bubble and extent tool for grids and levels in a view. Requests name the view and the
 * elements by raw id value, and the engine reports changed elements, changed ends and skipped
 * elements.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class GridEndsTests
{
    /// <summary>
    /// The grid runs 30 ft along Y and starts with its bubble shown only at End1 in the plan.
    /// </summary>
    private static (Document doc, View plan, Grid grid, Level level, Wall wall) Datums()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        View plan = doc.Add(new ViewPlan { Name = "Level 1" });
        Grid grid = doc.Add(new Grid { Name = "A", Curve = Line.CreateBound(XYZ.Zero, new XYZ(0, 30, 0)) });
        Level level = doc.Add(new Level { Name = "Level 1" });
        Wall wall = doc.Add(new Wall());
        grid.ShowBubbleInView(DatumEnds.End1, plan);
        t.Commit();
        return (doc, plan, grid, level, wall);
    }

    private static ChangeBubbleGridRequest Request(View view, ChangeBubbleGridOperation operation, params Element[] elements) => new ChangeBubbleGridRequest
    {
        ViewId = view.Id.Value,
        ElementIds = elements.Select(e => e.Id.Value).ToArray(),
        Operation = operation,
    };

    [Fact]
    public void BubblesAreShownAtTheChosenEndOfEachGridAndLevelInTheView()
    {
        var (doc, plan, grid, level, wall) = Datums();
        // The grid is listed twice, and the wall is not a datum.
        ChangeBubbleGridRequest request = Request(plan, ChangeBubbleGridOperation.SetBubbles, grid, level, wall, grid);
        request.BubbleTarget = DatumEndChoice.Start;

        ChangeBubbleGridResult result = ChangeBubbleGridEngine.Execute(doc, request);

        // Grid and level both change: the grid turns End0 on and End1 off and the level turns End0
        // on, 3 ends in all. The wall is skipped and the repeated grid is counted once.
        Assert.Equal((2, 3, 1), (result.ChangedElements, result.ChangedEnds, result.SkippedElements));
        Assert.True(grid.IsBubbleVisibleInView(DatumEnds.End0, plan));
        Assert.False(grid.IsBubbleVisibleInView(DatumEnds.End1, plan));
        Assert.True(level.IsBubbleVisibleInView(DatumEnds.End0, plan));
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void SwapMovesTheBubbleToTheOtherEnd()
    {
        var (doc, plan, grid, _, _) = Datums();

        // Swapping hides End1 and shows End0, so two ends change.
        ChangeBubbleGridResult result = ChangeBubbleGridEngine.Execute(doc, Request(plan, ChangeBubbleGridOperation.SwapBubbles, grid));

        Assert.Equal(2, result.ChangedEnds);
        Assert.True(grid.IsBubbleVisibleInView(DatumEnds.End0, plan));
        Assert.False(grid.IsBubbleVisibleInView(DatumEnds.End1, plan));
    }

    [Fact]
    public void ExtentsSwitchOnlyTheChosenEndsAndBadRequestsAreRefusedBeforeAnyChange()
    {
        var (doc, plan, grid, _, _) = Datums();
        ChangeBubbleGridRequest toEnd2D = Request(plan, ChangeBubbleGridOperation.SetExtents, grid);
        // End selects End1 only; End0 keeps its model extent.
        toEnd2D.ExtentEnds = DatumEndChoice.End;

        Assert.Equal(1, ChangeBubbleGridEngine.Execute(doc, toEnd2D).ChangedEnds);
        Assert.Equal(DatumExtentType.ViewSpecific, grid.GetDatumExtentTypeInView(DatumEnds.End1, plan));
        Assert.Equal(DatumExtentType.Model, grid.GetDatumExtentTypeInView(DatumEnds.End0, plan));
        // A second run finds End1 already view-specific and changes nothing.
        Assert.Equal(0, ChangeBubbleGridEngine.Execute(doc, toEnd2D).ChangedEnds);

        ChangeBubbleGridRequest noEnd = Request(plan, ChangeBubbleGridOperation.ToggleGridExtents, grid);
        noEnd.ToggleEnd0 = noEnd.ToggleEnd1 = false;
        // A toggle with neither end chosen, a request without element ids, and a sheet as the view
        // all throw.
        Assert.Throws<ArgumentException>(() => ChangeBubbleGridEngine.Execute(doc, noEnd));
        Assert.Throws<ArgumentNullException>(() => ChangeBubbleGridEngine.Execute(doc, new ChangeBubbleGridRequest { ViewId = plan.Id.Value }));
        View sheet;
        using (var t = new Transaction(doc, "Sheet"))
        {
            t.Start();
            sheet = doc.Add(new ViewSheet());
            t.Commit();
        }
        Assert.Throws<InvalidOperationException>(() => ChangeBubbleGridEngine.Execute(doc, Request(sheet, ChangeBubbleGridOperation.SetBubbles, grid)));
    }
}

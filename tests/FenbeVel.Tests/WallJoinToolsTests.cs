/*
 * Tests the command that switches wall joins at both ends of the selected walls, and the SmartJoin
 * engine that joins elements and decides which one cuts. The command is run through a nested
 * subclass. The private engine steps are called by reflection inside transactions, given a
 * category priority map, an optional selection set and a JoinResult that adds up counts across
 * calls.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

public class WallJoinToolsTests
{
    /// <summary>
    /// Exposes ExecuteCommand through a public Run so tests can invoke the command with a
    /// hand-built UIApplication.
    /// </summary>
    private sealed class DisAllowWallJoin : DisAllowWallJoinCmd
    {
        public Result Run(UIApplication app) => ExecuteCommand(app);
    }

    /// <summary>
    /// Creates a 10 ft high wall on the level between the two points, in its own transaction.
    /// </summary>
    private static Wall NewWall(Document doc, WallType type, Level level, XYZ start, XYZ end) =>
        InTransaction(doc, () => Wall.Create(doc, Line.CreateBound(start, end), type.Id, level.Id, 10, 0, false, false));

    [Fact]
    public void DisAllowWallJoinDisallowsBothEndsThenAllowsThemAgain()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        Wall wall = NewWall(doc, type, ground, XYZ.Zero, new XYZ(10, 0, 0));
        var uidoc = new UIDocument(doc);
        // The selection mixes a level with the wall, so the command has to pass over elements that
        // are not walls.
        uidoc.Selection.SetElementIds(new[] { wall.Id, ground.Id });
        doc.ActiveView = InTransaction(doc, () => doc.Add(new ViewPlan()));
        var app = new UIApplication { ActiveUIDocument = uidoc };

        Assert.Equal(Result.Succeeded, new DisAllowWallJoin().Run(app));
        Assert.False(WallUtils.IsWallJoinAllowedAtEnd(wall, 0));
        Assert.False(WallUtils.IsWallJoinAllowedAtEnd(wall, 1));

        // A second run on the same wall allows both ends again, so the command toggles the state.
        Assert.Equal(Result.Succeeded, new DisAllowWallJoin().Run(app));
        Assert.True(WallUtils.IsWallJoinAllowedAtEnd(wall, 0));
        Assert.True(WallUtils.IsWallJoinAllowedAtEnd(wall, 1));
    }

    [Fact]
    public void DisAllowWallJoinDisallowsBothEndsOfAWallJoinedAtOneEnd()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        Wall wall = NewWall(doc, type, ground, XYZ.Zero, new XYZ(10, 0, 0));
        // End 1 starts out disallowed, a mixed state, yet the command disallows both ends rather
        // than flipping each end on its own.
        InTransaction(doc, () => { WallUtils.DisallowWallJoinAtEnd(wall, 1); return 0; });
        var uidoc = new UIDocument(doc);
        uidoc.Selection.SetElementIds(new[] { wall.Id });

        new DisAllowWallJoin().Run(new UIApplication { ActiveUIDocument = uidoc });

        Assert.False(WallUtils.IsWallJoinAllowedAtEnd(wall, 0));
        Assert.False(WallUtils.IsWallJoinAllowedAtEnd(wall, 1));
    }

    [Fact]
    public void SmartJoinLetsTheHigherCategoryCutAndSkipsAPairAlreadyJoined()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        Wall wall = NewWall(doc, type, ground, XYZ.Zero, new XYZ(10, 0, 0));
        Floor floor = InTransaction(doc, () => doc.Add(new Floor { Category = Category.GetCategory(doc, BuiltInCategory.OST_Floors) }));
        // Floors rank 0 and walls 1, and rank 0 wins: the floor is expected to end up cutting the
        // wall.
        var priority = new Dictionary<BuiltInCategory, int> { [BuiltInCategory.OST_Floors] = 0, [BuiltInCategory.OST_Walls] = 1 };
        var result = new JoinResult();

        // The first call joins the pair and switches the cut order. The second finds the pair
        // already joined in the right order and skips it, leaving 1 joined, 1 switched and 1
        // skipped in the shared result.
        InTransaction(doc, () => CallStatic(typeof(SmartJoinEngine), "ExecuteJoin", doc, wall, floor, priority, null, result));
        InTransaction(doc, () => CallStatic(typeof(SmartJoinEngine), "ExecuteJoin", doc, wall, floor, priority, null, result));

        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, floor, wall));
        Assert.Equal((1, 1, 1), (result.JoinedCount, result.SwitchedCount, result.SkippedCount));
        Assert.Equal("J:1 | UN:0 | SW:1 | Skip:1 | Err:0", result.Summary);
    }

    [Fact]
    public void SmartJoinBreaksEqualRanksBySelectionAndLeavesThemOutsideIt()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        Wall first = NewWall(doc, type, ground, XYZ.Zero, new XYZ(10, 0, 0));
        Wall second = NewWall(doc, type, ground, new XYZ(5, -5, 0), new XYZ(5, 5, 0));
        var priority = new Dictionary<BuiltInCategory, int> { [BuiltInCategory.OST_Walls] = 0 };

        var inSelection = new JoinResult();
        // With equal ranks, the element inside the selection set (second) becomes the cutter.
        InTransaction(doc, () => CallStatic(typeof(SmartJoinEngine), "ExecuteJoin", doc, first, second, priority, new HashSet<ElementId> { second.Id }, inSelection));
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, second, first));

        Wall third = NewWall(doc, type, ground, new XYZ(8, -5, 0), new XYZ(8, 5, 0));
        var outside = new JoinResult();
        // With no selection set the tie is left as joined, with first cutting third, and no switch
        // is counted.
        InTransaction(doc, () => CallStatic(typeof(SmartJoinEngine), "ExecuteJoin", doc, first, third, priority, null, outside));
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, first, third));
        Assert.Equal(0, outside.SwitchedCount);
    }

    [Fact]
    public void SmartJoinPairsOnlyOverlappingBoxesAndEachPairOnce()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        Wall a = NewWall(doc, type, ground, XYZ.Zero, new XYZ(10, 0, 0));
        Wall b = NewWall(doc, type, ground, new XYZ(5, -5, 0), new XYZ(5, 5, 0));
        Wall far = NewWall(doc, type, ground, new XYZ(50, 0, 0), new XYZ(60, 0, 0));
        var all = new List<Element> { a, b, far };

        // Pairs come from overlapping bounding boxes, and far sits 40 ft away, so only a and b
        // pair. Passing the same list twice must still give one pair, not both (a, b) and (b, a).
        var pairs = (IList<(Element a, Element b)>)CallStatic(typeof(SmartJoinEngine), "BuildJoinCandidatePairs", doc, all, all, false, null);

        var pair = Assert.Single(pairs);
        Assert.Equal(new[] { a.Id, b.Id }.OrderBy(i => i.Value), new[] { pair.a.Id, pair.b.Id }.OrderBy(i => i.Value));
    }

    [Fact]
    public void SmartJoinRunsOnlyUnderTheLicenceAndTellsWhyNot()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        Wall a = NewWall(doc, type, ground, XYZ.Zero, new XYZ(10, 0, 0));
        Wall b = NewWall(doc, type, ground, new XYZ(5, -5, 0), new XYZ(5, 5, 0));

        // Without a valid SmartJoin licence, Execute is expected to join nothing and report
        // exactly one error.
        JoinResult result = SmartJoinEngine.Execute(doc, JoinScope.AllDocument, JoinMode.Join, new List<ElementId>(),
            new List<BuiltInCategory> { BuiltInCategory.OST_Walls });

        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, a, b));
        Assert.Equal(1, result.ErrorCount);
        Assert.Equal("Quyền SmartJoin không còn hợp lệ.", Assert.Single(result.Errors));
        // The view model's status line puts a warning sign in front of that error.
        Assert.Equal("⚠ Quyền SmartJoin không còn hợp lệ.", CallStatic(typeof(SmartJoinViewModel), "BuildStatusFromResult", result, JoinMode.Join));
        // Selection scope with no ids must be refused with an error starting with the
        // scope-validation text.
        Assert.Single(SmartJoinEngine.Execute(doc, JoinScope.Selection, JoinMode.Join, new List<ElementId>(),
            new List<BuiltInCategory> { BuiltInCategory.OST_Walls }).Errors, e => e.StartsWith("Phạm vi không hợp lệ"));
    }
}

/*
 * Tests the reverse-dimension command and its planner. PlanWithGrids makes a plan with grids at x
 * = 0 and x = 10, and Dim adds a dimension between them at a chosen height with a given box.
 * Running the command flips the selected dimensions across the span that their boxes cover
 * together, and leaves the others in place. ComputeMove is then checked directly on Vec3 and Box3
 * values.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static FenbeVel.AQReverseDimPlanner;

namespace FenbeVel.Tests;

public class ReverseDimTests
{
    /// <summary>
    /// Subclass that exposes the protected ExecuteCommand so the test can run it.
    /// </summary>
    private sealed class ReverseDim : ReverseDimCommand
    {
        public Result Run(UIApplication app) => ExecuteCommand(app);
    }

    private static (UIApplication app, Document doc) PlanWithGrids(out Grid a, out Grid b)
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        doc.ActiveView = doc.Add(new ViewPlan { Name = "Level 1" });
        a = doc.Add(new Grid { Curve = Line.CreateBound(XYZ.Zero, new XYZ(0, 10, 0)) });
        b = doc.Add(new Grid { Curve = Line.CreateBound(new XYZ(10, 0, 0), new XYZ(10, 10, 0)) });
        t.Commit();
        return (new UIApplication { ActiveUIDocument = new UIDocument(doc) }, doc);
    }

    /// <summary>A dimension whose line runs along X at height y; its witness lines and text span minY..maxY.</summary>
    private static Dimension Dim(Document doc, Grid a, Grid b, double y, double minY, double maxY)
    {
        using var t = new Transaction(doc, "Dim");
        t.Start();
        var refs = new ReferenceArray();
        refs.Append(new Reference(a));
        refs.Append(new Reference(b));
        Dimension dim = doc.Create.NewDimension(doc.ActiveView, Line.CreateBound(new XYZ(0, y, 0), new XYZ(10, y, 0)), refs);
        dim.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(0, minY, 0), Max = new XYZ(10, maxY, 0) });
        t.Commit();
        return dim;
    }

    [Fact]
    public void SelectedDimensionsFlipAcrossTheirSharedFootprintInOneTransaction()
    {
        var (app, doc) = PlanWithGrids(out Grid a, out Grid b);
        // Only near (box 0..5) and far (box 0..8) are selected; other (box 19..21) must stay put.
        Dimension near = Dim(doc, a, b, 4, 0, 5), far = Dim(doc, a, b, 7, 0, 8), other = Dim(doc, a, b, 20, 19, 21);
        app.ActiveUIDocument.Selection.SetElementIds(new[] { near.Id, far.Id });

        Result result = new ReverseDim().Run(app);

        Assert.Equal(Result.Succeeded, result);
        // Footprint 0..8: the line at 4 is reflected to 4, so it stays; the one at 7 goes to 1.
        Assert.Equal(4, ((Line)near.Curve).Origin.Y, 9);
        Assert.Equal(1, ((Line)far.Curve).Origin.Y, 9);
        // The far box moves by -6 along with its line, so 0..8 becomes -6..2.
        Assert.Equal(-6, far.get_BoundingBox(doc.ActiveView).Min.Y, 9);
        Assert.Equal(20, ((Line)other.Curve).Origin.Y, 9);
        // No transaction is left open once the command returns.
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void WithNothingSelectedThePickIsCancelledAndNothingMoves()
    {
        var (app, doc) = PlanWithGrids(out Grid a, out Grid b);
        Dimension dim = Dim(doc, a, b, 4, 0, 5);

        // With an empty selection the pick raises OperationCanceledException and no dimension
        // changes.
        Assert.Throws<Autodesk.Revit.Exceptions.OperationCanceledException>(() => new ReverseDim().Run(app));
        Assert.Equal(4, ((Line)dim.Curve).Origin.Y, 9);
    }

    [Fact]
    public void ComputeMoveMirrorsOutsideOriginsReflectsInsideOnesAndSkipsTinyOrDegenerateMoves()
    {
        var dir = new Vec3(1, 0, 0);
        var normal = new Vec3(0, 0, 1);
        var boxes = new[] { new Box3(new Vec3(0, 0, 0), new Vec3(10, 10, 0)) };
        (double, double, double) Move(Vec3 origin, Vec3 d, Box3[] b)
        {
            Vec3 m = ComputeMove(origin, d, normal, b);
            return (Math.Round(m.X, 9), Math.Round(m.Y, 9), Math.Round(m.Z, 9));
        }

        // Against the box 0..10 the new Y is 0 + 10 − y: -3 goes to 13 (move 16), 4 to 6 (move 2)
        // and 10 to 0 (move -10), while 5 maps onto itself.
        Assert.Equal((0, 16, 0), Move(new Vec3(5, -3, 0), dir, boxes));
        Assert.Equal((0, 2, 0), Move(new Vec3(5, 4, 0), dir, boxes));
        Assert.Equal((0, -10, 0), Move(new Vec3(5, 10, 0), dir, boxes));
        Assert.Equal((0, 0, 0), Move(new Vec3(5, 5, 0), dir, boxes));
        // A direction equal to the normal, or an empty list of boxes, yields no move.
        Assert.Equal((0, 0, 0), Move(new Vec3(5, -3, 0), normal, boxes));
        Assert.Equal((0, 0, 0), Move(new Vec3(5, -3, 0), dir, Array.Empty<Box3>()));
    }
}

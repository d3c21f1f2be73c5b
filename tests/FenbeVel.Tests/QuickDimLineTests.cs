/*
 * Tests the quick linear dimension. Resolve turns a picked detail line into references and end
 * points, and BuildDimensionLine places the dimension line parallel to those ends and through the
 * picked point. IsViewSupported limits the command to plan, section and drafting views. Running
 * the command with no pick ends it as cancelled.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel.Tests;

public class QuickDimLineTests
{
    /// <summary>
    /// Subclass that exposes the protected ExecuteCommand so the test can run it.
    /// </summary>
    private sealed class QuickDimLine : QuickDimLineCommand
    {
        public Result Run(UIApplication app) => ExecuteCommand(app);
    }

    [Fact]
    public void ADetailLineIsDimensionedAtItsEndsOnALineThroughThePickedPoint()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        View plan = doc.ActiveView = doc.Add(new ViewPlan { Name = "Level 1" });
        DetailCurve line = doc.Create.NewDetailCurve(plan, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)));
        t.Commit();

        QuickDimEndPoints ends = QuickDimLineEngine.Resolve(doc, new Reference(line));
        // Ends (0,0,0) and (10,0,0) with a pick at (3,5,0) give a line from (0,5,0) to (10,5,0):
        // both ends are shifted onto the parallel line through the pick.
        Line dimLine = QuickDimLineEngine.BuildDimensionLine(ends.StartPoint, ends.EndPoint, new XYZ(3, 5, 0));

        Assert.Null(ends.Error);
        Assert.Equal((line.Id, line.Id), (ends.StartRef.ElementId, ends.EndRef.ElementId));
        Assert.True(dimLine.GetEndPoint(0).IsAlmostEqualTo(new XYZ(0, 5, 0)));
        Assert.True(dimLine.GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 5, 0)));
        // Coincident ends give no direction, so no line is built.
        Assert.Null(QuickDimLineEngine.BuildDimensionLine(XYZ.Zero, XYZ.Zero, new XYZ(3, 5, 0)));
    }

    [Fact]
    public void TheCommandRunsInPlanSectionAndDraftingViewsAndEndsOnEscWithNothingMade()
    {
        Assert.True(QuickDimLineEngine.IsViewSupported(new ViewPlan()));
        Assert.True(QuickDimLineEngine.IsViewSupported(new ViewDrafting()));
        Assert.False(QuickDimLineEngine.IsViewSupported(new View3D()));

        var doc = new Document();
        using (var t = new Transaction(doc, "View"))
        {
            t.Start();
            doc.ActiveView = doc.Add(new ViewSection { Name = "Section 1" });
            t.Commit();
        }
        // No pick is supplied, so the command returns Cancelled and no Dimension element exists
        // afterwards.
        Result result = new QuickDimLine().Run(new UIApplication { ActiveUIDocument = new UIDocument(doc) });

        Assert.Equal(Result.Cancelled, result);
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Dimension)));
    }
}

/*
 * Checks that the spline-to-arc engine replaces a detail spline with fitted arcs or lines in the
 * same view and line style. It deletes the spline unless asked to keep it, skips curves that are
 * not splines, and reports an empty selection with a fixed message.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class SplineToArcTests
{
    /// <summary>A Hermite spline through points of a circle arc, with the circle's tangents.</summary>
    private static HermiteSpline SampledArc(double radius, double sweep, int segments)
    {
        // Each span covers step radians. Tangents are scaled by radius × step, the rate of change
        // of the point across one span; for radius 10, a quarter circle and 4 spans, step is π/8
        // and the tangent length is about 3.93.
        double step = sweep / segments;
        var points = new List<XYZ>();
        var tangents = new List<XYZ>();
        // The loop runs up to segments inclusive, so n spans give n + 1 points.
        for (int i = 0; i <= segments; i++)
        {
            double a = i * step;
            points.Add(new XYZ(radius * Math.Cos(a), radius * Math.Sin(a), 0));
            tangents.Add(new XYZ(-Math.Sin(a), Math.Cos(a), 0) * (radius * step));
        }
        return new HermiteSpline(points, tangents);
    }

    [Fact]
    public void ASampledQuarterCircleIsRebuiltAsOneArcInTheSameStyleAndTheSplineDeleted()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        View plan = doc.ActiveView = doc.Add(new ViewPlan { Name = "Level 1" });
        GraphicsStyle thin = doc.Add(new GraphicsStyle { Name = "Thin Lines" });
        DetailCurve spline = doc.Create.NewDetailCurve(plan, SampledArc(10, Math.PI / 2, 4));
        spline.LineStyle = thin;
        DetailCurve straight = doc.Create.NewDetailCurve(plan, Line.CreateBound(XYZ.Zero, XYZ.BasisX));
        t.Commit();

        // The tolerance is 5 mm in feet, and false means the spline is not kept. The straight
        // detail line is not a spline and counts as skipped, which gives the counts (1, 1, 1).
        SplineToArcEngine.Result result = SplineToArcEngine.Execute(doc, new[] { spline.Id, straight.Id }, DCQUnitUtils.MmToFeet(5), false);

        Assert.Equal((1, 1, 1), (result.SplineCount, result.SegmentCount, result.SkippedCount));
        Assert.Null(doc.GetElement(spline.Id));
        DetailCurve made = new FilteredElementCollector(doc).OfClass(typeof(DetailCurve)).Cast<DetailCurve>().Single(c => c.Id != straight.Id);
        var arc = Assert.IsType<Arc>(made.GeometryCurve);
        Assert.Equal(10, arc.Radius, 2);
        Assert.True(arc.GetEndPoint(0).IsAlmostEqualTo(new XYZ(10, 0, 0)));
        Assert.True(arc.GetEndPoint(1).IsAlmostEqualTo(new XYZ(0, 10, 0), 1e-9));
        // The new curve keeps the spline's line style and owner view.
        Assert.Same(thin, made.LineStyle);
        Assert.Equal(plan.Id, made.OwnerViewId);
    }

    [Fact]
    public void AStraightSplineBecomesOneLineAndKeepOriginalKeepsIt()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        View plan = doc.Add(new ViewPlan { Name = "Level 1" });
        var points = new[] { XYZ.Zero, new XYZ(5, 0, 0), new XYZ(10, 0, 0) };
        // Every tangent is (5, 0, 0), the step between points, so the spline is a straight 10 ft
        // run along the X axis.
        DetailCurve spline = doc.Create.NewDetailCurve(plan, new HermiteSpline(points, points.Select(_ => new XYZ(5, 0, 0)).ToList()));
        t.Commit();

        // ApproximateWithArcs is called directly with the document's short-curve tolerance; a
        // straight input comes back as a single Line.
        Curve fitted = Assert.Single(SplineToArcEngine.ApproximateWithArcs(spline.GeometryCurve, DCQUnitUtils.MmToFeet(5), doc.Application.ShortCurveTolerance));
        SplineToArcEngine.Result result = SplineToArcEngine.Execute(doc, new[] { spline.Id }, DCQUnitUtils.MmToFeet(5), true);

        Assert.IsType<Line>(fitted);
        Assert.Equal(10, fitted.Length, 9);
        Assert.Equal(1, result.SegmentCount);
        // With keep set to true, the spline survives.
        Assert.NotNull(doc.GetElement(spline.Id));
        // An empty id list yields this fixed message.
        Assert.Equal("Chưa chọn spline nào.", SplineToArcEngine.Execute(doc, new ElementId[0], 1, false).Message);
    }
}

/*
 * Exercises the pipe-direction feature on a small model: a steel segment with 50, 100 and 150 mm
 * sizes, a pipe type whose routing rule admits only primary sizes from 40 to 120 mm, and one 100
 * mm pipe running 10 ft along X. The engine tests check that a request from the pipe's open end
 * returns a preview with the expected endpoint and diameter. They also check that backwards
 * directions, off-list sizes, badly placed branch points, applying without entitlement and
 * already-connected ends are refused. The planner test checks the pure helpers for picking a ray
 * and scaling a direction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

public class PipeDirectionTests
{
    private static (Document doc, Pipe pipe, PipeType type) PipeModel()
    {
        Document doc = NewDocument(out Level ground, out _, out _);
        return InTransaction(doc, () =>
        {
            var segment = doc.Add(new Segment { Name = "Steel" });
            // Sizes are given in millimetres and divided by 304.8 to get feet, so 100 mm becomes
            // about 0.328 ft for nominal, inner and outer diameter alike.
            foreach (double mm in new[] { 50.0, 100, 150 }) segment.AddSize(new MEPSize(mm / 304.8, mm / 304.8, mm / 304.8, true, true));
            var type = doc.Add(new PipeType { Name = "Standard" });
            var rule = new RoutingPreferenceRule(segment.Id, "Steel");
            // With bounds of 40 and 120 mm, only the 50 and 100 mm segment sizes pass; 150 mm
            // exists on the segment but falls outside the rule.
            rule.AddCriterion(new PrimarySizeCriterion(40 / 304.8, 120 / 304.8));
            type.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, rule);
            // The pipe runs from the origin to x = 10 ft, which is 3048 mm, and connector 1 sits
            // at that far end, as the connection made later in the file shows.
            Pipe pipe = Pipe.Create(doc, ElementId.InvalidElementId, type.Id, ground.Id, XYZ.Zero, new XYZ(10, 0, 0));
            pipe.Diameter = 100 / 304.8;
            return (doc, pipe, type);
        });
    }

    /// <summary>
    /// Each request starts from connector 1 with a fixed 1000 mm length and leaves PreviewOnly at
    /// its default, which these tests expect to produce a preview.
    /// </summary>
    private static PipeDirectionRequest Request(Pipe pipe, double dx, double dy, double dz) => new PipeDirectionRequest
    {
        DocumentPath = pipe.Document.PathName, PipeId = pipe.Id.Value, ConnectorId = 1,
        DirectionX = dx, DirectionY = dy, DirectionZ = dz, LengthMm = 1000
    };

    [Fact]
    public void PipeDirectionPlansTheNextPipeFromTheOpenEnd()
    {
        var (doc, pipe, _) = PipeModel();

        // The direction (0, 2, 0) has length 2, yet the endpoint lies exactly 1000 mm along Y from
        // (3048, 0, 0), so the engine uses only the direction and not its size.
        PipeDirectionResult result = PipeDirectionEngine.Execute(doc, Request(pipe, 0, 2, 0));

        Assert.True(result.Success, result.Message);
        Assert.Equal("Preview", result.Code);
        Assert.Equal(new[] { 3048.0, 1000, 0 }, result.EndpointMm.Select(v => Math.Round(v, 6)));
        Assert.Equal(100, result.DiameterMm, 6);
    }

    [Fact]
    public void PipeDirectionRefusesBackwardsClosedEndsCrampedBranchesAndOffListSizes()
    {
        var (doc, pipe, type) = PipeModel();
        string Message(PipeDirectionRequest r) => PipeDirectionEngine.Execute(doc, r).Message;

        // A direction of -X points straight back along the source pipe.
        Assert.Equal("Không nối ngược vào ống nguồn.", Message(Request(pipe, -1, 0, 0)));
        // The 150 mm size is on the segment but outside the 40–120 mm rule, so it is refused even
        // though the segment has it.
        var sized = Request(pipe, 0, 1, 0); sized.BranchPipeTypeId = type.Id.Value; sized.BranchDiameterMm = 150;
        Assert.StartsWith("Selected branch diameter is not available.", Message(sized));
        var branch = Request(pipe, 0, 1, 0); branch.UseBranchPoint = true; branch.PickX = 0.3;
        Assert.StartsWith("Điểm chia nhánh phải nằm trong thân ống", Message(branch));
        // Asking to apply instead of preview returns the EntitlementDenied code rather than a
        // message check.
        var applied = Request(pipe, 0, 1, 0); applied.PreviewOnly = false;
        Assert.Equal("EntitlementDenied", PipeDirectionEngine.Execute(doc, applied).Code);

        // Connecting a second pipe to connector 1 closes the end that every earlier request
        // started from.
        InTransaction(doc, () =>
        {
            Pipe next = Pipe.Create(doc, ElementId.InvalidElementId, type.Id, pipe.LevelId, new XYZ(10, 0, 0), new XYZ(20, 0, 0));
            pipe.ConnectorManager.Lookup(1).ConnectTo(next.ConnectorManager.Lookup(0));
            return next;
        });
        Assert.Equal("Đầu ống không còn hở.", Message(Request(pipe, 0, 1, 0)));
        // Only the sizes that pass the routing rule are listed, in ascending order.
        Assert.Equal(new[] { 50.0, 100 }, PipeDirectionEngine.AvailableDiameters(doc, type.Id.Value).Select(d => Math.Round(d, 6)));
    }

    [Fact]
    public void PipeDirectionPlannerHitsTheNearestRayAndScalesTheDirection()
    {
        var rays = new[] { new double[] { 0, 0, 20, 0 }, new double[] { 0, 0, 0, 20 } };
        Assert.Equal(0, AQPipeDirectionPlanner.HitRay(10, 1, rays, 9));
        Assert.Equal(-1, AQPipeDirectionPlanner.HitRay(2, 0, rays, 9));
        Assert.Equal(1, AQPipeDirectionPlanner.HitRay(2, 15, rays, 9));
        // The direction (0, 3, 4) has length 5, so scaling it to length 10 gives (0, 6, 8).
        Assert.Equal(new[] { 0.0, 6, 8 }, AQPipeDirectionPlanner.Endpoint(new double[] { 0, 0, 0 }, new double[] { 0, 3, 4 }, 10));
        // A zero direction cannot be normalised, and a negative length is refused in the same way.
        Assert.Throws<ArgumentException>(() => AQPipeDirectionPlanner.Endpoint(new double[] { 0, 0, 0 }, new double[] { 0, 0, 0 }, 10));
        Assert.Throws<ArgumentException>(() => AQPipeDirectionPlanner.Endpoint(new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, -1));
    }
}

/*
 * Builds a "#" grid project with three levels and checks what AutoStructureEngine.Execute creates,
 * or in preview only counts: columns at grid crossings, beams along grid segments, slabs over
 * closed cells and footings under the lowest level. It also checks rotation to the grid direction
 * and the messages for a bad type or too few grids. The graph tests call AQGridGraph.Build
 * directly on straight, skewed and arc grids and check nodes, edges, dangling stubs and cell
 * areas. Each engine test makes a fresh Project, so nothing carries over between runs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using static FenbeVel.AQGridGraph;
using static FenbeVel.Tests.StructureModel;

namespace FenbeVel.Tests;

/// <summary>
/// The window's Preview and Create buttons reach AutoStructureEngine.Execute; the grid planners
/// behind it (AQGridGraph, AQAutoStructureBeamPlan) are tested directly. Grid coordinates are in
/// feet, as Revit's.
/// </summary>
public class AutoStructureTests
{
    /// <summary>"#": x = 0 and x = 10 for y in [-2, 12]; y = 0 and y = 10 for x in [-2, 12].</summary>
    private static List<InputCurve> Hash() => new()
    {
        InputCurve.Line(1, 0, -2, 0, 12), InputCurve.Line(2, 10, -2, 10, 12),
        InputCurve.Line(3, -2, 0, 12, 0), InputCurve.Line(4, -2, 10, 12, 10),
    };

    /// <summary>
    /// A document with levels L1, L2 and L3 at 0, 3000 and 6000 mm (At converts Z back to mm for
    /// comparison). It also holds the four Hash curves as Revit grids and one column, beam, footing
    /// and slab type.
    /// </summary>
    private sealed class Project
    {
        public readonly Document Doc = NewDocument();
        public readonly Level L1, L2, L3;
        public readonly FamilySymbol Column, Beam, Footing;
        public readonly FloorType Slab;

        public Project()
        {
            using var t = new Transaction(Doc, "Project");
            t.Start();
            L1 = Level(Doc, "L1", 0);
            L2 = Level(Doc, "L2", 3000);
            L3 = Level(Doc, "L3", 6000);
            foreach (InputCurve g in Hash())
                Doc.Add(new Grid { Name = "G" + g.SourceId, Curve = Line.CreateBound(new XYZ(g.X0, g.Y0, 0), new XYZ(g.X1, g.Y1, 0)) });
            Column = Add(Doc, new FamilySymbol { Name = "C400" }, BuiltInCategory.OST_StructuralColumns);
            Beam = Add(Doc, new FamilySymbol { Name = "B300x600" }, BuiltInCategory.OST_StructuralFraming);
            Footing = Add(Doc, new FamilySymbol { Name = "F1500" }, BuiltInCategory.OST_StructuralFoundation);
            Slab = Doc.Add(new FloorType { Name = "S150" });
            t.Commit();
        }

        /// <summary>
        /// Asks for all four kinds on L1 and L2 only, listed L2 first. L3 stays unchosen but still
        /// exists, and serves as the top of L2's columns.
        /// </summary>
        public AutoStructureRequest Request(bool preview) => new()
        {
            CreateColumns = true, CreateBeams = true, CreateSlabs = true, CreateFoundations = true,
            PreviewOnly = preview,
            LevelIdValues = new List<long> { L2.Id.Value, L1.Id.Value },
            ColumnTypeIdValue = Column.Id.Value, BeamTypeIdValue = Beam.Id.Value,
            SlabTypeIdValue = Slab.Id.Value, FoundationTypeIdValue = Footing.Id.Value,
        };

        public List<FamilyInstance> Instances(FamilySymbol symbol) =>
            new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(i => i.TypeId == symbol.Id).ToList();
    }

    /// <summary>
    /// X and Y stay in feet, rounded to 9 places so that float noise does not split Distinct
    /// groups. Z is converted to millimetres to compare with the level elevations.
    /// </summary>
    private static (double, double, double) At(FamilyInstance fi)
    {
        XYZ p = ((LocationPoint)fi.Location).Point;
        return (Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z * 304.8, 6));
    }

    [Fact]
    public void ColumnsGoAtGridIntersectionsAndBeamsAlongGridLinesOnEveryChosenLevel()
    {
        var p = new Project();

        AutoStructureResult result = AutoStructureEngine.Execute(p.Doc, p.Request(preview: false));

        Assert.True(result.Success, result.Message);
        // Worked counts: 4 crossings × 2 levels = 8 columns; 4 cell sides × 2 levels = 8 beams; 1
        // cell × 2 levels = 2 slabs; 4 footings under L1 only; no failures.
        Assert.Equal((8, 8, 2, 4, 0), (result.ColumnsCreated, result.BeamsCreated, result.SlabsCreated, result.FoundationsCreated, result.FailedCount));
        // Columns: the four crossings, from each chosen level up to the next project level.
        var columns = p.Instances(p.Column);
        Assert.Equal(new[] { (0.0, 0.0), (0.0, 10.0), (10.0, 0.0), (10.0, 10.0) },
            columns.Select(At).Select(a => (a.Item1, a.Item2)).Distinct().OrderBy(a => a));
        Assert.Equal(new[] { ("L1", "L2"), ("L2", "L3") }, columns
            .Select(c => (p.Doc.GetElement(c.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM).AsElementId()).Name,
                          p.Doc.GetElement(c.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM).AsElementId()).Name))
            .Distinct().OrderBy(s => s));
        Assert.All(columns, c => Assert.Equal(StructuralType.Column, c.StructuralType));
        // Beams: the four sides of the cell (the stubs past the grid ends get none), at both levels.
        var beams = p.Instances(p.Beam).Select(b => ((LocationCurve)b.Location).Curve).ToList();
        // Each beam runs from crossing to crossing, 10 ft long; a 2 ft stub past a crossing would
        // fail this check.
        Assert.All(beams, b => Assert.Equal(10, b.Length, 9));
        Assert.Equal(new[] { 0.0, 0.0, 0.0, 0.0, 3000.0, 3000.0, 3000.0, 3000.0 }, beams.Select(b => Math.Round(b.GetEndPoint(0).Z * 304.8, 6)).OrderBy(z => z));
        // One slab per level over the closed cell; footings only under the lowest level.
        var floors = new FilteredElementCollector(p.Doc).OfClass(typeof(Floor)).Cast<Floor>().ToList();
        Assert.Equal(new[] { p.L1.Id, p.L2.Id }, floors.Select(f => f.LevelId).OrderBy(id => id));
        Assert.All(p.Instances(p.Footing), f => Assert.Equal(0, At(f).Item3));
    }

    [Fact]
    public void PreviewOnlyCountsAndSpansCanStopAtTheNextCheckedLevel()
    {
        var p = new Project();
        var request = p.Request(preview: true);
        // L2 has no checked level above it, so it gets no columns.
        request.ColumnSpan = AutoStructureColumnSpan.NextCheckedLevel;
        request.IncludeGridEndBeams = true;

        AutoStructureResult result = AutoStructureEngine.Execute(p.Doc, request);

        // With L1 and L2 checked, only L1 -> L2 is a span; grid-end stubs add 8 beams per level.
        Assert.Equal((4, 24, 2, 4), (result.ColumnsCreated, result.BeamsCreated, result.SlabsCreated, result.FoundationsCreated));
        // Preview leaves the model without a single family instance.
        Assert.Empty(new FilteredElementCollector(p.Doc).OfClass(typeof(FamilyInstance)));
    }

    [Fact]
    public void RotationFollowsTheGridDirectionAndMissingChoicesStopTheRun()
    {
        var p = new Project();
        using (var t = new Transaction(p.Doc, "Skew"))
        {
            t.Start();
            // Turn the whole grid by 30 degrees.
            foreach (Grid g in new FilteredElementCollector(p.Doc).OfClass(typeof(Grid)).Cast<Grid>())
                g.Curve = g.Curve.CreateTransformed(Transform.CreateRotation(XYZ.BasisZ, Math.PI / 6));
            t.Commit();
        }
        var request = p.Request(preview: false);
        request.CreateBeams = request.CreateSlabs = false;
        request.RotateToGridDirection = true;

        AutoStructureResult result = AutoStructureEngine.Execute(p.Doc, request);

        Assert.Equal((8, 4), (result.ColumnsCreated, result.FoundationsCreated));
        // Sin(2(r − 30°)) is 0 only when the rotation differs from the grid direction by a
        // multiple of 90°, so any of the four square-on turns passes. For r = 120°, for example,
        // it is sin(180°) = 0.
        Assert.All(p.Instances(p.Column), c => Assert.Equal(0, Math.Sin(2 * (((LocationPoint)c.Location).Rotation - Math.PI / 6)), 9));

        var noType = p.Request(preview: false);
        // An id 1000 past the beam type names no column type, so the run returns the type message.
        noType.ColumnTypeIdValue = p.Beam.Id.Value + 1000;
        Assert.Equal("Chưa chọn Column type hợp lệ.", AutoStructureEngine.Execute(p.Doc, noType).Message);
        var oneGrid = p.Request(preview: false);
        // Only the first grid is chosen, and it cannot cross another, so the run returns the
        // two-grid message.
        oneGrid.GridIdValues = new List<long> { new FilteredElementCollector(p.Doc).OfClass(typeof(Grid)).FirstElementId().Value };
        Assert.Equal("Cần ít nhất 2 lưới cắt nhau.", AutoStructureEngine.Execute(p.Doc, oneGrid).Message);
    }

    [Fact]
    public void AHashGridHasOneCellAndBeamPlanningDropsTheStubsUnlessAsked()
    {
        GraphResult graph = Build(Hash());

        // Hash trace: 4 crossings + 8 grid ends = 12 nodes, and 4 cell sides + 8 stubs = 12 edges,
        // with the 8 stubs dangling. The one cell is 10 × 10 = 100; its sign follows the winding,
        // hence Abs.
        Assert.Equal((12, 12, 8), (graph.Nodes.Count, graph.Edges.Count, graph.DanglingEdges));
        Assert.Equal(100, Math.Abs(graph.Faces.Single().Area), 9);
        // Without stubs, only the 4 cell sides become beams; with them, all 12 edges do.
        Assert.Equal(4, AQAutoStructureBeamPlan.SelectEdges(graph, false).Count);
        Assert.Equal(12, AQAutoStructureBeamPlan.SelectEdges(graph, true).Count);
    }

    [Fact]
    public void SkewedAndArcGridsCloseTheirCells()
    {
        // A parallelogram: two grids along X, two along a 60-degree direction.
        double c = Math.Cos(Math.PI / 3) * 14, s = Math.Sin(Math.PI / 3) * 14;
        // The slanted grids start at y = −√3 and rise at 60°, so after 2 units they cross y = 0 at
        // x = 0 and x = 6. The cell is therefore base 6 × height 5 = 30.
        GraphResult skewed = Build(new List<InputCurve>
        {
            InputCurve.Line(1, -2, 0, 12, 0), InputCurve.Line(2, -2, 5, 12, 5),
            InputCurve.Line(3, -1, -1.732050807568877, -1 + c, -1.732050807568877 + s),
            InputCurve.Line(4, 5, -1.732050807568877, 5 + c, -1.732050807568877 + s),
        });
        // A quarter circle of radius 10 closed by two radii.
        GraphResult quarter = Build(new List<InputCurve>
        {
            InputCurve.Line(1, 0, 0, 10, 0), InputCurve.Line(2, 0, 0, 0, 10),
            InputCurve.Arc(3, 0, 0, 10, 0, Math.PI / 2),
        });

        Assert.Equal(30, Math.Abs(skewed.Faces.Single().Area), 6);
        // The three nodes are the centre and the arc's two ends; the cell is a quarter of π × 10²
        // = 25π.
        Assert.Equal((3, 3, 0), (quarter.Nodes.Count, quarter.Edges.Count, quarter.DanglingEdges));
        Assert.Equal(Math.PI * 25, Math.Abs(quarter.Faces.Single().Area), 6);
    }

    [Fact]
    public void AGridThroughAnArcsStartSplitsThereEvenWhenTheHitFallsAHairBeforeIt()
    {
        // The arc starts 1e-9 rad past the point where the line x = 5 crosses its circle.
        double start = Math.PI / 3 + 1e-9;
        // x = 5 meets the circle at angle π/3 (cos π/3 = 0.5), the point (5, 5√3), so the hit lies
        // 1e-9 rad before the arc begins.
        GraphResult graph = Build(new List<InputCurve>
        {
            InputCurve.Line(1, 5, -20, 5, 20),
            InputCurve.Arc(2, 0, 0, 10, start, Math.PI),
        });

        // The line is split at the node it shares with the arc's start.
        Assert.Equal((2, 1), (graph.Edges.Count(e => e.SourceId == 1), graph.Edges.Count(e => e.SourceId == 2)));
        // Four nodes: the line's two ends, the shared arc start, and the arc end at (−10, 0).
        Assert.Equal(4, graph.Nodes.Count);
    }
}

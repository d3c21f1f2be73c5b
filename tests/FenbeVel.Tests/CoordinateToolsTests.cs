/*
 * Checks conversion between internal, project and survey coordinates on one site. Site() sets the
 * internal origin's shared position and both base points. The move tests shift a column by a
 * vector from CoordinateMoveModel.MoveVectors; the report tests read it back through
 * CoordinateReportModel.ReadCoordinates. The last test runs the shared-parameter command and
 * compares the file's definitions with the project bindings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel.Tests;

public class CoordinateToolsTests
{
    /// <summary>
    /// Revit stores lengths in feet, at 304.8 mm per foot.
    /// </summary>
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>
    /// Project base point at (1000, 2000, 0) mm; shared coordinates shifted by (10, 20, 3) m and
    /// turned 90° about Z; one point-located column at (500, 0, 0) mm and one wall without a point.
    /// </summary>
    private static (Document doc, FamilyInstance column, Wall wall) Site()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Site");
        t.Start();
        // The internal origin's shared position: the shift (10, 20, 3) m taken back and turned -90°.
        doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(Ft(-20000), Ft(10000), Ft(-3000), Math.PI / 2));
        doc.Add(new BasePoint { IsShared = false, Position = new XYZ(Ft(1000), Ft(2000), 0) });
        doc.Add(new BasePoint { IsShared = true, Position = new XYZ(Ft(10000), Ft(20000), Ft(3000)) });
        FamilyInstance column = doc.Add(new FamilyInstance { Name = "C1", Category = Category.GetCategory(null, BuiltInCategory.OST_StructuralColumns), Location = new LocationPoint(new XYZ(Ft(500), 0, 0)) });
        Wall wall = doc.Add(new Wall { Name = "W1" });
        t.Commit();
        return (doc, column, wall);
    }

    /// <summary>
    /// Rounds to six decimals so floating-point noise from the turn does not break equality.
    /// </summary>
    private static XYZ Mm(XYZ p) => new(Math.Round(p.X * 304.8, 6), Math.Round(p.Y * 304.8, 6), Math.Round(p.Z * 304.8, 6));

    [Fact]
    public void APointElementIsMovedToTypedSurveyCoordinates()
    {
        var (doc, column, _) = Site();
        var point = (LocationPoint)column.Location;

        // The arguments are the project base point, the column's current point and the typed
        // values in mm; the vectors are displacements from the current point.
        var (_, toSurvey) = CoordinateMoveModel.MoveVectors(doc, new XYZ(Ft(1000), Ft(2000), 0), point.Point, 100, 200, 300);
        using (var t = new Transaction(doc, "Move")) { t.Start(); ElementTransformUtils.MoveElement(doc, column.Id, toSurvey); t.Commit(); }

        // Survey (100, 200, 300) mm: turned to (-200, 100, 300), then shifted by (10, 20, 3) m.
        Assert.Equal(new XYZ(9800, 20100, 3300), Mm(point.Point), new XyzComparer());
    }

    [Fact]
    public void SelectedPointElementsAreReportedInProjectAndSurveyCoordinates()
    {
        var (doc, column, wall) = Site();

        // The wall has no location point and is left out, so only one row comes back.
        CoordinateRow row = Assert.Single(CoordinateReportModel.ReadCoordinates(doc, new[] { column.Id, wall.Id }));

        Assert.Equal(("C1", "StructuralColumns"), (row.Name, row.Category));
        // Project coordinates are relative to the base point: (500, 0, 0) - (1000, 2000, 0) =
        // (-500, -2000, 0).
        Assert.Equal((-500.0, -2000.0, 0.0), (row.PX, row.PY, row.PZ));
        // The column's 500 mm along X becomes -500 mm along Y under the -90° turn, then adds to
        // the origin's shared position (-20000, 10000, -3000).
        Assert.Equal((-20000.0, 9500.0, -3000.0), (row.SX, row.SY, row.SZ));
    }

    [Fact]
    public void MovingToProjectCoordinatesIsReportedBackAsTyped()
    {
        var (doc, column, _) = Site();
        var point = (LocationPoint)column.Location;

        var (toProject, toSurvey) = CoordinateMoveModel.MoveVectors(doc, new XYZ(Ft(1000), Ft(2000), 0), point.Point, 100, 200, 300);
        // The vectors differ because the survey frame is both shifted and turned against the
        // project frame.
        Assert.False(toProject.IsAlmostEqualTo(toSurvey));
        using (var t = new Transaction(doc, "Move")) { t.Start(); ElementTransformUtils.MoveElement(doc, column.Id, toProject); t.Commit(); }

        CoordinateRow row = CoordinateReportModel.ReadCoordinates(doc, new[] { column.Id })[0];
        Assert.Equal((100.0, 200.0, 300.0), (row.PX, row.PY, row.PZ));
    }

    private sealed class AddCoordinateParameters : CoordSharedParamCmd
    {
        /// <summary>
        /// Exposes the protected ExecuteCommand so the test can call it with a built UIApplication.
        /// </summary>
        public Result Run(UIApplication app) => ExecuteCommand(app);
    }

    [Fact]
    public void TheFourCoordinateParametersAreCreatedAndBound()
    {
        var doc = new Document();
        using (var t = new Transaction(doc, "Model")) { t.Start(); doc.Add(new FamilyInstance { Category = Category.GetCategory(null, BuiltInCategory.OST_StructuralColumns) }); t.Commit(); }
        var app = new UIApplication { ActiveUIDocument = new UIDocument(doc) };
        app.Application.SharedParametersFilename = SpSample.Write();

        Assert.Equal(Result.Succeeded, new AddCoordinateParameters().Run(app));

        DefinitionGroup group = app.Application.OpenSharedParameterFile().Groups["00VNT10.General"];
        string[] names = { "X_BasePoint(E/W)", "Y_BasePoint(N/S)", "X_SurveyPoint(E/W)", "Y_SurveyPoint(N/S)" };
        Assert.Equal(names, group.Definitions.Select(d => d.Name));
        Assert.All(group.Definitions.Cast<ExternalDefinition>(), d => Assert.Equal(("Length", "AQ API Parameter"), (LabelUtils.GetLabelForSpec(d.GetDataType()), d.Description)));
        List<ProjectParameterInfo> bound = AQSharedParameterUtils.GetProjectParameters(doc);
        Assert.Equal(names, bound.Select(b => b.Name));
        // Each binding is an instance binding in IdentityData covering three categories.
        Assert.All(bound, b => Assert.Equal(("IdentityData", true, 3), (b.ParameterGroup, b.IsInstance, b.Categories.Count)));
        Assert.Equal(group.Definitions.Cast<ExternalDefinition>().Select(d => d.GUID), bound.Select(b => b.Guid));
        // The command leaves no transaction open.
        Assert.False(doc.IsModifiable);
    }

    private sealed class XyzComparer : IEqualityComparer<XYZ>
    {
        public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b, 1e-6);
        /// <summary>
        /// Points equal within 1e-6 can have different coordinates, so a constant hash keeps
        /// GetHashCode consistent with Equals.
        /// </summary>
        public int GetHashCode(XYZ p) => 0;
    }
}

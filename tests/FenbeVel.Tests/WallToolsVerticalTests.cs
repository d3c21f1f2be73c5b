using Autodesk.Revit.DB;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

public class WallToolsVerticalTests
{
    private static double Mm(Parameter p) => p.AsDouble() * 304.8;

    [Fact]
    public void WallsAreCreatedAboveAndBelowAPickedWall()
    {
        Document doc = NewDocument(out Level ground, out Level first, out WallType type);
        Wall source = InTransaction(doc, () => Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, ground.Id, 10, 0, false, false));
        var request = new WallVerticalRequest { WallTypeIdValue = type.Id.Value, UnconnectedHeightMm = 3000, LocationLine = 2 };

        Wall above = InTransaction(doc, () => WallVerticalEngine.CreateFromWall(doc, source, request));
        request.Placement = WallPlacement.Below;
        Wall below = InTransaction(doc, () => WallVerticalEngine.CreateFromWall(doc, source, request));

        Assert.Equal(first.Id, above.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId());
        Assert.Equal(0, Mm(above.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)), 6);
        Assert.Equal(3000, Mm(above.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)), 6);
        Assert.Equal(2, above.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).AsInteger());
        Assert.Equal(ground.Id, below.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId());
        Assert.Equal(-3000, Mm(below.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)), 6);
        Assert.Equal(0, WallVerticalEngine.TopElevation(below), 9);
        Assert.True(((LocationCurve)below.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 0, 0)));
    }

    [Fact]
    public void WallPlacementFollowsTheBaseAndTopModes()
    {
        var levels = new List<(long, double)> { (1, 0), (2, 10), (3, 20) };
        var upTo = new WallVerticalRequest { TopMode = WallTopMode.UpToLevel, TopLevelIdValue = 3, TopOffsetMm = 304.8 };
        var manualBelow = new WallVerticalRequest { Placement = WallPlacement.Below, BaseMode = WallBaseMode.Manual, ManualLevelIdValue = 1, ManualBaseOffsetMm = 304.8 };

        WallVerticalPlacement top = WallVerticalEngine.Place(12, upTo, levels);
        WallVerticalPlacement fill = WallVerticalEngine.Place(12, manualBelow, levels);
        WallVerticalPlacement belowUpTo = WallVerticalEngine.Place(12, new WallVerticalRequest { Placement = WallPlacement.Below, TopMode = WallTopMode.UpToLevel, TopLevelIdValue = 3, UnconnectedHeightMm = 304.8 }, levels);

        Assert.Equal((2L, 2.0, 9.0, 3L, 1.0), (top.BaseLevelIdValue, top.BaseOffsetFt, top.HeightFt, top.TopLevelIdValue, top.TopOffsetFt));
        Assert.Equal((1L, 1.0, 11.0), (fill.BaseLevelIdValue, fill.BaseOffsetFt, fill.HeightFt));
        Assert.Equal((2L, 1.0, 1.0, ElementId.InvalidElementId.Value), (belowUpTo.BaseLevelIdValue, belowUpTo.BaseOffsetFt, belowUpTo.HeightFt, belowUpTo.TopLevelIdValue));
        Assert.Throws<InvalidOperationException>(() => WallVerticalEngine.Place(25, upTo, levels));
        Assert.Throws<InvalidOperationException>(() => WallVerticalEngine.Place(12, new WallVerticalRequest { BaseMode = WallBaseMode.Manual, ManualLevelIdValue = 9 }, levels));
    }

    [Fact]
    public void WallLineIsFlattenedTrimmedAndShiftedSideways()
    {
        Curve shaped = WallVerticalEngine.Shape(Line.CreateBound(new XYZ(0, 0, 7), new XYZ(10, 0, 9)), 3, 1, 2, 0.5);
        Curve extended = WallVerticalEngine.Shape(Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), 0, -1, 0, 0);
        Curve arc = WallVerticalEngine.Shape(Arc.Create(new XYZ(10, 0, 0), new XYZ(-10, 0, 0), new XYZ(0, 10, 0)), 0, Math.PI * 10 / 4, 0, 0);

        Assert.True(shaped.GetEndPoint(0).IsAlmostEqualTo(new XYZ(1, 0.5, 3)));
        Assert.True(shaped.GetEndPoint(1).IsAlmostEqualTo(new XYZ(8, 0.5, 3)));
        Assert.Equal(11, extended.Length, 9);
        Assert.True(arc.GetEndPoint(0).IsAlmostEqualTo(new XYZ(Math.Sqrt(50), Math.Sqrt(50), 0), 1e-9));
        Assert.Throws<InvalidOperationException>(() => WallVerticalEngine.Shape(Line.CreateBound(XYZ.Zero, XYZ.BasisX), 0, 0.6, 0.6, 0));
    }

    [Fact]
    public void SplitWallKeepsTheLowerPartAndGivesTheUpperPartTheTop()
    {
        Document doc = NewDocument(out Level ground, out Level first, out WallType type);
        Wall wall = InTransaction(doc, () =>
        {
            Wall w = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, ground.Id, 5, 0, false, false);
            w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(first.Id);
            return w;
        });

        Wall upper = InTransaction(doc, () => WallVerticalEngine.SplitWall(doc, wall, 4, ElementId.InvalidElementId.Value, 0));

        Assert.Equal((0.0, 4.0), (WallVerticalEngine.BaseElevation(wall), WallVerticalEngine.TopElevation(wall)));
        Assert.Equal((4.0, 10.0), (WallVerticalEngine.BaseElevation(upper), WallVerticalEngine.TopElevation(upper)));
        Assert.Equal(first.Id, upper.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());
        Assert.Throws<InvalidOperationException>(() => InTransaction(doc, () => WallVerticalEngine.SplitWall(doc, wall, 4, ElementId.InvalidElementId.Value, 0)));
    }
}

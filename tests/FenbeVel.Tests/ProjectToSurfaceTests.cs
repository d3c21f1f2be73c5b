using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

/// <summary>
/// The view model's constructor reaches WPF's CommandManager, so its projection methods are run on
/// an instance built without it, with the axis and snap side the window would set.
/// </summary>
public class ProjectToSurfaceTests
{
    private static ProjectToSurfaceViewModel Projector(string axis, string snapSide)
    {
        var vm = (ProjectToSurfaceViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ProjectToSurfaceViewModel));
        typeof(ProjectToSurfaceViewModel).GetField("_selectedAxis", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vm, axis);
        typeof(ProjectToSurfaceViewModel).GetField("_snapSide", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vm, snapSide);
        return vm;
    }

    private static T Call<T>(ProjectToSurfaceViewModel vm, string method, params object[] args) =>
        (T)typeof(ProjectToSurfaceViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, args);

    [Fact]
    public void APointInstanceDropsOntoThePickedFaceBelowIt()
    {
        var doc = new Document();
        Floor floor;
        FamilyInstance lamp;
        var top = new PlanarFace(new XYZ(0, 0, 3), XYZ.BasisX, XYZ.BasisY, new BoundingBoxUV(-10, -10, 10, 10));
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            floor = doc.Add(new Floor());
            floor.SetGeometry(top);
            lamp = doc.Add(new FamilyInstance { Location = new LocationPoint(new XYZ(2, 3, 10)) });
            t.Commit();
        }
        ProjectToSurfaceViewModel vm = Projector("Z", "Top");

        // As ExecuteProject does: the face comes back from its stable reference, the hit replaces the axis coordinate.
        Reference faceRef = Reference.ParseFromStableRepresentation(doc, top.Reference.ConvertToStableRepresentation(doc));
        var face = (Face)doc.GetElement(faceRef).GetGeometryObjectFromReference(faceRef);
        var lp = (LocationPoint)lamp.Location;
        XYZ hit = Call<XYZ>(vm, "IntersectFace", face, Transform.Identity, lp.Point, XYZ.BasisZ);
        using (var t = new Transaction(doc, "AQ Project to Surface")) { t.Start(); lp.Point = Call<XYZ>(vm, "ReplaceAxis", lp.Point, hit); t.Commit(); }

        Assert.True(lp.Point.IsAlmostEqualTo(new XYZ(2, 3, 3)));
        // A point beside the face has nothing under it.
        Assert.Null(Call<XYZ>(vm, "IntersectFace", face, Transform.Identity, new XYZ(20, 0, 10), XYZ.BasisZ));
    }

    [Fact]
    public void SnapTopAndBottomTakeTheRayHitWhoseFaceLooksThatWay()
    {
        var doc = new Document();
        Floor slab = null;
        View3D view = null;
        SurfaceShapes.InTransaction(doc, () =>
        {
            view = doc.Add(new View3D { Name = "{3D}" });
            slab = SurfaceShapes.Give(doc.Add(new Floor()), SurfaceShapes.Slab(SurfaceShapes.Rect(-10, -10, 10, 10, 5), 5));
        });
        // As ExecuteProject casts: through the surfaces picked, both ways along the axis.
        var ri = new ReferenceIntersector(new List<ElementId> { slab.Id }, FindReferenceTarget.Face, view);
        ProjectToSurfaceViewModel top = Projector("Z", "Top"), bottom = Projector("Z", "Bottom");
        foreach (ProjectToSurfaceViewModel vm in new[] { top, bottom })
            typeof(ProjectToSurfaceViewModel).GetField("_uidoc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vm, new Autodesk.Revit.UI.UIDocument(doc));

        // Below the slab the nearest hit is its bottom (z 0), above it its top (z 5).
        Assert.Equal(5, Call<XYZ>(top, "IntersectRay", ri, new XYZ(1, 2, -3), XYZ.BasisZ).Z, 9);
        Assert.Equal(0, Call<XYZ>(bottom, "IntersectRay", ri, new XYZ(1, 2, 10), XYZ.BasisZ).Z, 9);
    }

    [Fact]
    public void AFaceOfAnInstanceIsHitWhereTheInstanceStandsAndOnlyTheChosenAxisMoves()
    {
        var doc = new Document();
        FamilyInstance wallPanel;
        // In the panel's own coordinates the face is the plane x = 1.
        var side = new PlanarFace(new XYZ(1, 0, 0), XYZ.BasisY, XYZ.BasisZ, new BoundingBoxUV(-5, -5, 5, 5));
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            wallPanel = doc.Add(new FamilyInstance { Location = new LocationPoint(new XYZ(10, 0, 0)) });
            wallPanel.SetGeometry(side);
            t.Commit();
        }
        ProjectToSurfaceViewModel vm = Projector("X", "Nearest");

        XYZ origin = new XYZ(0, 2, 1);
        XYZ hit = Call<XYZ>(vm, "IntersectFace", side, wallPanel.GetTransform(), origin, XYZ.BasisX);

        Assert.True(hit.IsAlmostEqualTo(new XYZ(11, 2, 1)));
        Assert.True(Call<XYZ>(vm, "ReplaceAxis", origin, new XYZ(11, 7, 9)).IsAlmostEqualTo(new XYZ(11, 2, 1)));
    }
}

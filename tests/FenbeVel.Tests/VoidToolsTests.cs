/*
 * Exercises the void-opening tool from end to end. Each test that needs a model builds a 10 x 10
 * wall face and a void-capable family through FaceModel, and requests come from Request. The tests
 * then create a tagged batch of openings and sync it, and check that the seeded planner repeats
 * itself and keeps its spacing, clearance and zones. They also probe request validation, how
 * family rows survive saved settings, and small model clamps. Apart from the VoidTools settings,
 * which that one test clears before and after, no state passes between tests.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

public class VoidToolsTests
{
    /// <summary>
    /// Builds a request whose only family rule is one Rectangle symbol at weight 100. The defaults
    /// are seed 7 and count 12, and the planner tests rely on them for their 12-target expectation.
    /// </summary>
    private static VoidToolsRequest Request(ElementId host, string face, ElementId symbol, int seed = 7, int count = 12) => new VoidToolsRequest
    {
        HostId = host,
        FaceStableReference = face,
        Families = new List<VoidToolsFamilyRule> { new VoidToolsFamilyRule { SymbolId = symbol, FamilyName = "AQ_Void_Rectangle", Weight = 100, Shape = "Rectangle" } },
        Count = count,
        Seed = seed,
    };

    /// <summary>
    /// Returns a 10 ft wall along X, a planar face on it spanning 0 to 10 in both U and V, and a
    /// Generic Model symbol in a family with unattached voids. The face is handed back as its
    /// stable reference string, which is the form requests carry.
    /// </summary>
    private static (Document doc, Wall wall, string face, FamilySymbol symbol) FaceModel()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        return InTransaction(doc, () =>
        {
            Wall wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, ground.Id, 10, 0, false, false);
            var face = new PlanarFace(wall, XYZ.Zero, XYZ.BasisX, XYZ.BasisZ, new BoundingBoxUV(0, 0, 10, 10));
            var family = doc.Add(new Family { Name = "AQ_Void_Rectangle", HasUnattachedVoids = true });
            var symbol = doc.Add(new FamilySymbol { Name = "Standard", Family = family, FamilyName = family.Name, Category = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel) });
            // Width, Height and Depth are added as instance parameter templates so placed
            // instances have them to size; the first test reads Width back.
            foreach (string name in new[] { "Width", "Height", "Depth" })
                symbol.InstanceParameterTemplates.Add(new Parameter(null, new InternalDefinition { Name = name }, StorageType.Double));
            return (doc, wall, face.Reference.ConvertToStableRepresentation(doc), symbol);
        });
    }

    [Fact]
    public void VoidToolsPlacesATaggedBatchThatCutsTheHostAndSyncsIt()
    {
        var (doc, wall, face, symbol) = FaceModel();

        // A new run of five openings is expected to create all five, apply a cut to the host for
        // each one, and report no errors.
        VoidToolsResult created = VoidToolsEngine.Execute(doc, Request(wall.Id, face, symbol.Id, count: 5), null);

        Assert.Equal((5, 5, 0), (created.Created, created.CutApplied, created.Errors));
        // All five instances share one run, so the face holds exactly one batch, and a MaxIndex of
        // 4 with a count of 5 means indices start at 0.
        VoidToolsBatchInfo batch = Assert.Single(VoidToolsEngine.FindBatchesOnFace(doc, wall.Id, face));
        Assert.Equal((created.RunId, 5, 4), (batch.RunId, batch.Count, batch.MaxIndex));
        var first = (FamilyInstance)doc.GetElement(batch.FirstElementId);
        Assert.True(InstanceVoidCutUtils.InstanceVoidCutExists(wall, first));
        // Width is stored in feet; multiplying by 304.8 gives millimetres, expected to fall
        // between 150 and 600.
        Assert.InRange(first.LookupParameter("Width").AsDouble() * 304.8, 150, 600);

        VoidToolsRequest sync = Request(wall.Id, face, symbol.Id, count: 3);
        // The sync reuses the first run's RunId with seed 9 and count 3. Of the 5 existing
        // members, 3 are updated in place and the surplus 2 deleted, with none created.
        sync = new VoidToolsRequest { HostId = sync.HostId, FaceStableReference = face, Families = sync.Families, Count = 3, Seed = 9, BatchMode = VoidBatchMode.Sync, RunId = created.RunId };
        VoidToolsResult synced = VoidToolsEngine.Execute(doc, sync, null);

        Assert.Equal((5, 3, 0, 2), (synced.Existing, synced.Updated, synced.Created, synced.Deleted));
        Assert.Equal(3, Assert.Single(VoidToolsEngine.FindBatchesOnFace(doc, wall.Id, face)).Count);
    }

    [Fact]
    public void VoidPlanRepeatsForASeedAndKeepsSpacingAndClearance()
    {
        var bounds = new BoundingBoxUV(0, 0, 10, 10);
        VoidToolsRequest request = Request(ElementId.InvalidElementId, "", new ElementId(1));
        // The same request and bounds must give identical points and widths twice over, while seed
        // 8 must move at least one U coordinate.
        List<VoidToolsPlacementTarget> plan = VoidToolsEngine.PlanTargets(request, bounds, null);
        List<VoidToolsPlacementTarget> again = VoidToolsEngine.PlanTargets(request, bounds, null);
        List<VoidToolsPlacementTarget> other = VoidToolsEngine.PlanTargets(Request(ElementId.InvalidElementId, "", new ElementId(1), seed: 8), bounds, null);

        Assert.Equal(12, plan.Count);
        Assert.Equal(plan.Select(t => (t.Point.U, t.Point.V, t.Size.WidthMm)), again.Select(t => (t.Point.U, t.Point.V, t.Size.WidthMm)));
        Assert.NotEqual(plan.Select(t => t.Point.U), other.Select(t => t.Point.U));
        // A spacing of 150 mm and a clearance of 100 mm, converted to feet (about 0.492 and
        // 0.328), are the margins checked below.
        double spacing = 150 / 304.8, clearance = 100 / 304.8;
        foreach (var t in plan)
        {
            // The distance to the nearest of the four edges of the 10 x 10 bounds must cover the
            // opening's radius plus the clearance.
            Assert.True(Math.Min(Math.Min(t.Point.U, 10 - t.Point.U), Math.Min(t.Point.V, 10 - t.Point.V)) >= t.RadiusFeet + clearance);
            // Every pair of centres must be at least both radii plus the spacing apart, so no two
            // openings touch.
            Assert.All(plan.Where(o => o != t), o => Assert.True(o.Point.DistanceTo(t.Point) >= o.RadiusFeet + t.RadiusFeet + spacing));
        }
    }

    [Fact]
    public void VoidPlanStaysInItsZoneAndReportsWhatDoesNotFit()
    {
        var bounds = new BoundingBoxUV(0, 0, 10, 10);
        // TopLeft at 50 percent of a 10 x 10 face is the quarter with U up to 5 and V from 5
        // upward.
        var corner = new VoidToolsRequest { Families = Request(null, "", new ElementId(1)).Families, Count = 4, Zone = VoidToolsZone.TopLeft, ZoneSizePercent = 50 };
        Assert.All(VoidToolsEngine.PlanTargets(corner, bounds, null), t => Assert.True(t.Point.U <= 5 && t.Point.V >= 5));

        // Openings 600 mm square cannot all fit 200 times on a face about 3048 mm square, so the
        // planner must return some, but fewer than asked.
        var crowded = new VoidToolsRequest { Families = corner.Families, Count = 200, MinWidthMm = 600, MinHeightMm = 600 };
        Assert.InRange(VoidToolsEngine.PlanTargets(crowded, bounds, null).Count, 1, 199);
    }

    [Fact]
    public void VoidToolsRefusesAStaleFaceAndAMissingSyncRun()
    {
        var (doc, wall, face, symbol) = FaceModel();

        // A stable reference that resolves to no face yields the re-pick message.
        Assert.Equal("The face is no longer valid. Pick the face again.", VoidToolsEngine.ValidateRequest(doc, Request(wall.Id, "nowhere:3", symbol.Id)).Summary);
        // A Sync request with no RunId has no batch to work on and is reported as a single error.
        var sync = new VoidToolsRequest { HostId = wall.Id, FaceStableReference = face, Families = Request(wall.Id, face, symbol.Id).Families, BatchMode = VoidBatchMode.Sync };
        Assert.Equal(1, VoidToolsEngine.Execute(doc, sync, null).Errors);
        Assert.StartsWith("Valid. 12 openings fit", VoidToolsEngine.ValidateRequest(doc, Request(wall.Id, face, symbol.Id)).Summary);
        // Neither validation nor the refused sync may leave any family instance in the document.
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)));
    }

    [Fact]
    public void VoidFamilyWithTwoTypesStillListsBothAfterItsSettingsAreSaved()
    {
        var (doc, _, _, standard) = FaceModel();
        // Adds a second type to the same family, so MergeFamilyRows sees two symbols of one
        // family.
        FamilySymbol large = InTransaction(doc, () => doc.Add(new FamilySymbol { Name = "Large", Family = standard.Family, FamilyName = standard.FamilyName, Category = standard.Category }));
        var symbols = new List<FamilySymbol> { standard, large };
        // Settings are stored under the tool name and persist between tests, so they are cleared
        // before and after this test.
        AQSettingsManager.Reset("VoidTools");
        try
        {
            // Bare sets only the Families backing field. The first view model is disposed as a
            // closed window would be, and then a fresh one merges the same symbols, where both
            // types must still be listed in their original order.
            var closed = Bare<VoidToolsViewModel>(("<Families>k__BackingField", new ObservableCollection<VoidToolsFamilyRow>()));
            Call(closed, "MergeFamilyRows", symbols);
            closed.Dispose();

            var reopened = Bare<VoidToolsViewModel>(("<Families>k__BackingField", new ObservableCollection<VoidToolsFamilyRow>()));
            Call(reopened, "MergeFamilyRows", symbols);
            Assert.Equal(new[] { "Standard", "Large" }, reopened.Families.Select(f => f.TypeName));
        }
        finally { AQSettingsManager.Reset("VoidTools"); }
    }

    [Fact]
    public void VoidToolsModelsClampAndSummarise()
    {
        // A name containing Circle is expected to infer Round, and null falls back to Rectangle.
        Assert.Equal("Round", VoidToolsFamilyAssetManager.InferShape("AQ_Void_Circle"));
        Assert.Equal("Rectangle", VoidToolsFamilyAssetManager.InferShape(null));
        // A Weight above 100 is clamped to 100.
        Assert.Equal(100, new VoidToolsFamilyRow { Weight = 150 }.Weight);
        // The cut failure detail is appended to the end of the summary.
        Assert.EndsWith(" Cut failed: x", new VoidToolsResult { Created = 1, CutDetail = "x" }.Summary);
    }
}

/*
 * Tests the CutGementry void-cut tool. Analyze classifies the elements hosted on a host by whether
 * they can cut it. Execute previews or creates cuts, after matching the document GUID and checking
 * the licence. The policy classes turn flags into statuses, counts and UI buckets. The first test
 * builds a wall hosting void cutters, a plain door and a nested cutter; the last two tests call
 * the policy functions with plain values.
 */
using Autodesk.Revit.DB;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

public class CutGementryTests
{
    [Fact]
    public void CutGementryClassifiesTheElementsHostedOnTheHost()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        var (wall, ready, cut, plain, nested) = InTransaction(doc, () =>
        {
            Wall host = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, ground.Id, 10, 0, false, false);
            // Creates a generic model family and type; voids sets HasUnattachedVoids on the
            // family.
            FamilySymbol Symbol(string name, bool voids) => doc.Add(new FamilySymbol
            {
                Name = name, FamilyName = name, Family = doc.Add(new Family { Name = name, HasUnattachedVoids = voids }),
                Category = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel)
            });
            FamilySymbol cutter = Symbol("AQ Void 600", true), door = Symbol("Door", false);
            FamilyInstance Hosted(FamilySymbol s) => doc.Add(new FamilyInstance { TypeId = s.Id, Host = host, Category = s.Category });
            FamilyInstance a = Hosted(cutter), b = Hosted(cutter), c = Hosted(door), d = Hosted(cutter);
            // Nesting this cutter inside the door makes the analysis report it as Unsupported.
            d.SuperComponent = c;
            // This cutter has no host and does not appear among the four analysed items.
            doc.Add(new FamilyInstance { TypeId = cutter.Id, Category = cutter.Category });
            // The wall is cut by b beforehand, so the analysis finds a relation that already
            // exists.
            InstanceVoidCutUtils.AddInstanceVoidCut(doc, host, b);
            return (host, a, b, c, d);
        });
        // Only two cutters are requested, yet the analysis reports all four elements hosted on the
        // wall.
        var request = new CutGementryRequest
        {
            ExpectedDocumentCreationGuid = doc.CreationGUID.ToString(),
            HostUniqueId = wall.UniqueId,
            CutterUniqueIds = new[] { ready.UniqueId, cut.UniqueId },
        };

        CutGementryAnalysis analysis = CutGementryEngine.Analyze(doc, request);
        // PreviewOnly is left at its default, so ready is only previewed and cut counts as already
        // cut.
        CutGementryResult preview = CutGementryEngine.Execute(doc, request);

        Assert.True(analysis.Success, analysis.Message);
        CutGementryStatus Of(Element e) => analysis.Items.Single(i => i.UniqueId == e.UniqueId).Status;
        Assert.Equal(4, analysis.Items.Count);
        Assert.Equal(CutGementryStatus.Ready, Of(ready));
        Assert.Equal(CutGementryStatus.Cut, Of(cut));
        Assert.Equal(CutGementryStatus.NotVoidCutter, Of(plain));
        Assert.Equal(CutGementryStatus.Unsupported, Of(nested));
        Assert.Equal("Quan hệ Cut đã tồn tại; không tạo lại.", analysis.Items.Single(i => i.UniqueId == cut.UniqueId).Reason);
        Assert.Equal((1, 1, "Preview"), (preview.PreviewCount, preview.AlreadyCutCount, preview.TransactionStatus));
        // Only a Ready row keeps IsSelected; setting it on the Cut row has no effect.
        Assert.True(new CutGementryRow(analysis.Items.Single(i => i.UniqueId == ready.UniqueId)) { IsSelected = true }.IsSelected);
        Assert.False(new CutGementryRow(analysis.Items.Single(i => i.UniqueId == cut.UniqueId)) { IsSelected = true }.IsSelected);
    }

    [Fact]
    public void CutGementryCutsOnlyUnderTheLicenceAndOnlyInItsOwnDocument()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        Wall wall = InTransaction(doc, () => Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, ground.Id, 10, 0, false, false));
        // PreviewOnly false asks for real cuts; "gone" matches no element.
        var request = new CutGementryRequest { ExpectedDocumentCreationGuid = doc.CreationGUID.ToString(), HostUniqueId = wall.UniqueId, CutterUniqueIds = new[] { "gone" }, PreviewOnly = false };

        CutGementryResult refused = CutGementryEngine.Execute(doc, request);
        // A new random GUID does not match this document's creation GUID.
        CutGementryAnalysis elsewhere = CutGementryEngine.Analyze(doc, new CutGementryAnalyzeRequest { ExpectedDocumentCreationGuid = Guid.NewGuid().ToString(), HostUniqueId = wall.UniqueId });

        // The licence check stops the run before any change, and the single item is marked Error.
        Assert.Equal("Không có quyền sử dụng CutGementry; chưa thay đổi model.", refused.Message);
        Assert.Equal(CutGementryStatus.Error, Assert.Single(refused.Items).Status);
        Assert.False(elsewhere.Success);
        Assert.StartsWith("Document không khớp request.", elsewhere.Message);
    }

    [Fact]
    public void CutPolicyStatesCountAndBucketUnderOneName()
    {
        CutGementryStatus created = AQCutGementryPolicy.FinalizeCreation(true, true);
        CutGementryStatus existing = AQCutGementryPolicy.Classify(true, true, true, true);
        var result = new CutGementryResult
        {
            Items =
            {
                new CutGementryItem { Status = created, VolumeBeforeMm3 = 100, VolumeAfterMm3 = 40 },
                new CutGementryItem { Status = existing },
                new CutGementryItem { Status = CutGementryStatus.SkippedGeometry },
                new CutGementryItem { Status = CutGementryStatus.Previewed },
                new CutGementryItem { Status = CutGementryStatus.NotHosted },
            }
        };

        Assert.Equal((1, 1, 1, 1, 1), (result.CutCreatedCount, result.AlreadyCutCount, result.FailedCount, result.PreviewCount, result.SkippedCount));
        // 100 - 40 = 60 mm³; only the created item carries volumes.
        Assert.Equal(60, result.RemovedVolumeMm3);
        Assert.Equal("Matched", CutGementryUiPolicy.StatusBucket(created));
        Assert.Equal("Matched", CutGementryUiPolicy.StatusBucket(existing));
        // A false first argument to FinalizeCreation gives a status in the Error bucket; a false
        // second argument gives Failed.
        Assert.Equal("Error", CutGementryUiPolicy.StatusBucket(AQCutGementryPolicy.FinalizeCreation(false, true)));
        Assert.Equal(CutGementryStatus.Failed, AQCutGementryPolicy.FinalizeCreation(true, false));
        Assert.Equal("Warning", CutGementryUiPolicy.StatusBucket(AQCutGementryPolicy.Classify(true, false, true, false)));
        // A false first argument gives NotHosted; a false third argument with the others true
        // gives NotVoidCutter.
        Assert.Equal(CutGementryStatus.NotHosted, AQCutGementryPolicy.Classify(false, false, false, true));
        Assert.Equal(CutGementryStatus.NotVoidCutter, AQCutGementryPolicy.Classify(true, true, false, true));
    }

    [Fact]
    public void CutPolicyNeedsARealVolumeDropAndAMatchingDocument()
    {
        // The drop must exceed the tolerance: 10 to 5 removes 5, more than 1; 10 to 9.5 removes
        // only 0.5; a NaN or negative volume is rejected.
        Assert.True(AQCutGementryPolicy.HasVolumeReduction(10, 5, 1));
        Assert.False(AQCutGementryPolicy.HasVolumeReduction(10, 9.5, 1));
        Assert.False(AQCutGementryPolicy.HasVolumeReduction(double.NaN, 5, 1));
        Assert.False(AQCutGementryPolicy.HasVolumeReduction(10, -5, 1));
        // Blank GUIDs never match, even when equal; otherwise case is ignored.
        Assert.False(AQCutGementryPolicy.MatchesDocument(" ", " "));
        Assert.True(AQCutGementryPolicy.MatchesDocument("ABC", "abc"));
        // The search text matches part of the name, ignoring case: "void 600" finds "AQ Void 600"
        // but "void 900" does not.
        Assert.True(CutGementryUiPolicy.Matches("Generic Models", "AQ Void 600", "void 600"));
        Assert.False(CutGementryUiPolicy.Matches("Generic Models", "AQ Void 600", "void 900"));
    }
}

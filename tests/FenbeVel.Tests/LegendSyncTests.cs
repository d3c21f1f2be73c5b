/*
 * Checks the legend services against the LegendModel fixture. Syncing copies a legend component's
 * type parameters, plus its placed-instance count, into the annotation tags linked to that legend
 * by UniqueId. The sync is limited to ticked categories and, when given, to ticked annotation
 * families. The other tests cover the annotation family list, the category ticks, placed types
 * that have no legend, and orphan legends. Those orphans are deleted only when the request's
 * document creation GUID matches the document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel.Tests;

public class LegendSyncTests
{
    /// <summary>
    /// Adds a string parameter and sets it, so callers must already have a transaction open.
    /// </summary>
    private static Parameter Text(Element e, string name, string value)
    {
        Parameter p = e.AddParameter(new InternalDefinition { Name = name }, StorageType.String);
        p.Set(value);
        return p;
    }

    /// <summary>Two placed doors of the legend's type, its width and fire rating, and a tag with a count slot.</summary>
    private static (LegendModel m, Element legend, FamilyInstance tag) DoorLegendWithTag()
    {
        var m = new LegendModel();
        Element legend = m.Legend(0, 0);
        // The tag links to the legend through the legend's UniqueId.
        FamilyInstance tag = m.Tag(0, -1, legend.UniqueId);
        using var t = new Transaction(m.Doc, "Doors");
        t.Start();
        Text(m.DoorType, "VNT_DW_WIDTH", "900");
        Text(m.DoorType, "Fire Rating", "EI60");
        m.Doc.Add(new FamilyInstance { Category = LegendModel.Doors, TypeId = m.DoorType.Id });
        m.Doc.Add(new FamilyInstance { Category = LegendModel.Doors, TypeId = m.DoorType.Id });
        // These empty parameters are the slots the sync may fill; the tag gets no slot for Fire
        // Rating.
        Text(tag, "VNT_DW_WIDTH", "");
        Text(tag, "Type Mark", "");
        // An integer slot that receives the number of placed instances of the type.
        tag.AddParameter(new InternalDefinition { Name = "VNT_DW_COUNT" }, StorageType.Integer);
        t.Commit();
        return (m, legend, tag);
    }

    private static UIApplication App(Document doc) => new UIApplication { ActiveUIDocument = new UIDocument(doc) };

    [Fact]
    public void SyncCopiesTheLegendTypesParametersAndInstanceCountToItsLinkedTag()
    {
        var (m, _, tag) = DoorLegendWithTag();
        var progress = new List<(int, int)>();

        // Only the DW tick is set, and progress arrives as (done, total) pairs.
        LegendSyncRunResult result = LegendSyncService.Run(App(m.Doc), new LegendSyncRequest
        {
            DW = true,
            ProgressCallback = (done, total) => progress.Add((done, total)),
        });

        Assert.Equal(1, result.UpdatedGroups);
        Assert.Equal("900", tag.LookupParameter("VNT_DW_WIDTH").AsString());
        // Type Mark D1 is not set in this file, so the value comes from the fixture's door type.
        Assert.Equal("D1", tag.LookupParameter("Type Mark").AsString());
        // The sync fills only parameters that already exist on the tag and never adds new ones.
        Assert.Null(tag.LookupParameter("Fire Rating"));
        // Two door instances of the type were placed.
        Assert.Equal(2, tag.LookupParameter("VNT_DW_COUNT").AsInteger());
        // One legend group means exactly one progress callback, (1, 1).
        Assert.Equal(new[] { (1, 1) }, progress);
        Assert.False(m.Doc.IsModifiable);
    }

    [Fact]
    public void SyncLeavesTagsOfFamiliesThatAreNotTickedAndNeedsACategory()
    {
        // The window now passes the ticked annotation families to the sync.
        var (m, legend, tag) = DoorLegendWithTag();
        FamilySymbol otherTagType;
        using (var t = new Transaction(m.Doc, "Other family"))
        {
            t.Start();
            Family otherFamily = m.Doc.Add(new Family { Name = "Other Tag", FamilyCategory = LegendModel.Annotations });
            otherTagType = m.Doc.Add(new FamilySymbol { Name = "A", Family = otherFamily, Category = LegendModel.Annotations });
            t.Commit();
        }
        // A second tag, of a different family, linked to the same legend.
        FamilyInstance otherTag = m.Tag(0, -2, legend.UniqueId, type: otherTagType);
        using (var t = new Transaction(m.Doc, "Slot"))
        {
            t.Start();
            Text(otherTag, "VNT_DW_WIDTH", "");
            t.Commit();
        }

        // Only the other tag's family is ticked.
        LegendSyncService.Run(App(m.Doc), new LegendSyncRequest { DW = true, SelectedAnnotationFamilies = new[] { otherTagType.Family } });

        Assert.Equal("900", otherTag.LookupParameter("VNT_DW_WIDTH").AsString());
        // The tag whose family was not ticked keeps its empty slot.
        Assert.Equal("", tag.LookupParameter("VNT_DW_WIDTH").AsString());
        // A request with no category ticked updates nothing and explains why in its message.
        LegendSyncRunResult none = LegendSyncService.Run(App(m.Doc), new LegendSyncRequest());
        Assert.Equal(0, none.UpdatedGroups);
        Assert.Contains("category", none.Message);
    }

    [Fact]
    public void TheFamilyListSkipsFamiliesWithoutACategory()
    {
        var m = new LegendModel();
        using (var t = new Transaction(m.Doc, "Families"))
        {
            t.Start();
            // A family without a category is left out of the list.
            m.Doc.Add(new Family { Name = "In-place, no category" });
            m.Doc.Add(new Family { Name = "Door", FamilyCategory = LegendModel.Doors });
            m.Doc.Add(new Family { Name = "Detail", FamilyCategory = Category.GetCategory(null, BuiltInCategory.OST_DetailComponents) });
            t.Commit();
        }

        List<Family> families = LegendFilterService.CollectAnnotationFamilies(m.Doc);

        // The fixture's tag family comes first, detail components are kept, and the door family is
        // left out.
        Assert.Equal(new[] { "VNT_Door Tag", "Detail" }, families.Select(f => f.Name));
    }

    [Fact]
    public void SelectedCategoriesFollowTheCategoryTicks()
    {
        // The four ticks map to categories: the first gives doors and windows, the third gives
        // structural framing.
        Assert.Equal(new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_StructuralFraming },
            LegendFilterService.BuildSelectedCategories(true, false, true, false));
        Assert.Empty(LegendFilterService.BuildSelectedCategories(false, false, false, false));
    }

    [Fact]
    public void MissingTypesAreThePlacedTypesWithoutALegend()
    {
        var m = new LegendModel();
        FamilySymbol shown = m.DoorType, missing;
        using (var t = new Transaction(m.Doc, "Doors"))
        {
            t.Start();
            // Placed but shown by no legend; its family name feeds the display name.
            missing = m.Doc.Add(new FamilySymbol { Name = "1200x2100", FamilyName = "Double Door", Category = LegendModel.Doors });
            // A type that is never placed is not reported even though it has no legend.
            m.Doc.Add(new FamilySymbol { Name = "Never placed", Category = LegendModel.Doors });
            m.Doc.Add(new FamilyInstance { Category = LegendModel.Doors, TypeId = shown.Id });
            m.Doc.Add(new FamilyInstance { Category = LegendModel.Doors, TypeId = missing.Id });
            t.Commit();
        }
        m.Legend(0, 0, shown);

        List<TypeExtension> types = LegendCatalogService.CollectMissingTypes(m.Doc, new[] { BuiltInCategory.OST_Doors });

        // The display name reads "Category: Family - Type".
        Assert.Equal("Doors: Double Door - 1200x2100", Assert.Single(types).DisplayName);
    }

    [Fact]
    public void OrphanLegendsAreFoundByTierAndDeletedOnlyInTheirOwnDocument()
    {
        var m = new LegendModel();
        FamilySymbol unused, blank, deleted;
        using (var t = new Transaction(m.Doc, "Types"))
        {
            t.Start();
            unused = m.Doc.Add(new FamilySymbol { Name = "Unused", Category = LegendModel.Doors });
            blank = m.Doc.Add(new FamilySymbol { Name = "No mark", Category = LegendModel.Doors });
            deleted = m.Doc.Add(new FamilySymbol { Name = "Gone", Category = LegendModel.Doors });
            m.Doc.Add(new FamilyInstance { Category = LegendModel.Doors, TypeId = m.DoorType.Id });
            m.Doc.Add(new FamilyInstance { Category = LegendModel.Doors, TypeId = blank.Id });
            t.Commit();
        }
        // One legend per case: the placed fixture type, an unplaced type, a placed type without a
        // mark, and a type that is deleted next.
        Element fine = m.Legend(0, 0), noInstance = m.Legend(1, 0, unused), noMark = m.Legend(2, 0, blank), typeGone = m.Legend(3, 0, deleted);
        using (var t = new Transaction(m.Doc, "Delete type"))
        {
            t.Start();
            m.Doc.Delete(deleted.Id);
            t.Commit();
        }

        List<OrphanLegendItem> orphans = LegendCatalogService.CollectOrphanLegends(m.Doc);

        Assert.Equal(OrphanStatus.NoInstance, orphans.Single(o => o.LegendComponentId == noInstance.Id).Status);
        Assert.Equal(OrphanStatus.TypeMarkEmpty, orphans.Single(o => o.LegendComponentId == noMark.Id).Status);
        OrphanLegendItem gone = orphans.Single(o => o.LegendComponentId == typeGone.Id);
        Assert.Equal("Type deleted", gone.StatusText);
        // With its type gone, the legend falls into the Other bucket.
        Assert.Equal(LegendCatBucket.Other, gone.Bucket);
        Assert.DoesNotContain(orphans, o => o.LegendComponentId == fine.Id);

        // A fresh random GUID does not match this document, so the request is rejected before
        // anything is deleted.
        var request = new LegendDeleteRequest { ExpectedDocumentCreationGuid = Guid.NewGuid().ToString(), LegendIds = orphans.Select(o => o.LegendComponentId.Value).ToList() };
        Assert.Equal("Rejected", LegendDeleteEngine.Execute(m.Doc, request).TransactionOutcome);
        // A null document is rejected the same way.
        Assert.Equal("Rejected", LegendDeleteEngine.Execute(null, request).TransactionOutcome);
        request.ExpectedDocumentCreationGuid = m.Doc.CreationGUID.ToString();
        // Adds the door type's own id, which is not one of the orphan legends; it ends up in
        // Failures while the three orphans are deleted.
        request.LegendIds.Add(m.DoorType.Id.Value);
        LegendDeleteResult deletedResult = LegendDeleteEngine.Execute(m.Doc, request);
        Assert.Equal("Committed", deletedResult.TransactionOutcome);
        Assert.Equal(3, deletedResult.DeletedIds.Count);
        Assert.True(deletedResult.Failures.ContainsKey(m.DoorType.Id.Value));
        // The legend whose type is placed and marked survives.
        Assert.NotNull(m.Doc.GetElement(fine.Id));
        Assert.False(LegendDocumentGuard.IsExpectedDocument(null, m.Doc));
    }
}

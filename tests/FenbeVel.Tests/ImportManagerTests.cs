/*
 * Checks the import manager engine against a small Revit model built inside one transaction. The
 * model holds a loaded DWG link owned by a plan that sits on sheet A101, a link whose file is not
 * found, and a plain DXF import owned by the sheet. The tests cover how rows are collected and
 * rated, how search and status filters narrow them, how ticked ids are deleted, and how reload
 * treats imports and refusals. After each call they check that no transaction is left open.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class ImportManagerTests
{
    /// <summary>
    /// Keeps the document and the elements and types the tests later look up by id.
    /// </summary>
    private sealed class Model
    {
        public Document Doc = new();
        public ImportInstance Present, Missing, Imported;
        public CADLinkType PresentType, ImportType;
        /// <summary>
        /// Every Build gets its own fresh temp folder, so file paths never clash between tests.
        /// </summary>
        public string Folder = Directory.CreateTempSubdirectory("fenbevel-cad").FullName;
    }

    private static Model Build()
    {
        var m = new Model();
        Document doc = m.Doc;
        string present = Path.Combine(m.Folder, "site.dwg");
        // An empty file is enough for the loaded link's path to exist on disk.
        File.WriteAllText(present, "");
        using var t = new Transaction(doc, "Model");
        t.Start();
        var sheet = doc.Add(new ViewSheet { Name = "Site", SheetNumber = "A101" });
        var plan = doc.Add(new ViewPlan { Name = "Level 1" });
        // Placing the plan on the sheet gives the plan-owned link its location summary
        // "View-specific | A101 - Site".
        doc.Add(new Viewport { SheetId = sheet.Id, ViewId = plan.Id });
        m.PresentType = doc.Add(new CADLinkType { Name = "site.dwg", ExternalFileReference = new ExternalFileReference(new FilePath(present), LinkedFileStatus.Loaded) });
        // This path is inside the folder but no file is written there, and the reference is marked
        // NotFound.
        var missingType = doc.Add(new CADLinkType { Name = "old.dwg", ExternalFileReference = new ExternalFileReference(new FilePath(Path.Combine(m.Folder, "old.dwg")), LinkedFileStatus.NotFound) });
        // This type has no external file reference, so its instance is reported as an import
        // rather than a link.
        m.ImportType = doc.Add(new CADLinkType { Name = "detail.dxf" });
        m.Present = doc.Add(new ImportInstance { IsLinked = true, TypeId = m.PresentType.Id, OwnerViewId = plan.Id });
        // This instance has no owner view, so its location summary is "Model".
        m.Missing = doc.Add(new ImportInstance { IsLinked = true, TypeId = missingType.Id });
        m.Imported = doc.Add(new ImportInstance { TypeId = m.ImportType.Id, OwnerViewId = sheet.Id });
        t.Commit();
        return m;
    }

    [Fact]
    public void ImportManagerListsTheImportsAndLinksAndDeletesTheTickedOnes()
    {
        Model m = Build();

        List<ImportItemRow> rows = ImportManagerEngine.CollectRows(m.Doc);

        // Rows come back ordered by file name.
        Assert.Equal(new[] { "detail.dxf", "old.dwg", "site.dwg" }, rows.Select(r => r.FileName));
        ImportItemRow site = rows.Single(r => r.ImportId == m.Present.Id);
        Assert.Equal(("Linked", AQStatusHelper.Ready, "DWG", "Loaded"), (site.StatusText, site.StatusBucket, site.FileExtension, site.ExternalStatus));
        Assert.Equal("View-specific | A101 - Site", site.LocationSummary);
        ImportItemRow old = rows.Single(r => r.ImportId == m.Missing.Id);
        Assert.Equal(("Missing", AQStatusHelper.Error, "Model"), (old.StatusText, old.StatusBucket, old.LocationSummary));
        ImportItemRow detail = rows.Single(r => r.ImportId == m.Imported.Id);
        Assert.Equal(("Imported", AQStatusHelper.Warning, "Import"), (detail.StatusText, detail.StatusBucket, detail.ModeLabel));

        // Only one of the two ids is counted, so the made-up id 7 is skipped without failing the
        // whole call.
        Assert.Equal(1, ImportManagerEngine.DeleteImports(m.Doc, new[] { m.Missing.Id, new ElementId(7) }));
        Assert.Null(m.Doc.GetElement(m.Missing.Id));
        // Delete must close its own transaction.
        Assert.False(m.Doc.IsModifiable);
        Assert.Equal(2, ImportManagerEngine.CollectRows(m.Doc).Count);
    }

    [Fact]
    public void RowsWithoutAPathAreUnresolvedAndSearchAndStatusFilterNarrowTheList()
    {
        // Building a row with an empty path rates it Unresolved, and its detail text carries the
        // external status.
        ImportItemRow unresolved = ImportItemRow.Create(new ElementId(1), new ElementId(2), "a.dwg", "DWG", "a.dwg",
            true, "Model", "", "", "", false, "NotFound");
        Assert.Equal(("Unresolved", AQStatusHelper.Error), (unresolved.StatusText, unresolved.StatusBucket));
        Assert.Contains("NotFound", unresolved.StatusDetail);

        List<ImportItemRow> rows = ImportManagerEngine.CollectRows(Build().Doc);
        // Search ignores surrounding spaces and letter case, so " MISSING " matches the status
        // text "Missing".
        Assert.Equal(new[] { "old.dwg" }, rows.Where(r => ImportManagerEngine.Matches(r, " MISSING ", null)).Select(r => r.FileName));
        Assert.Equal(new[] { "detail.dxf" }, rows.Where(r => ImportManagerEngine.Matches(r, "", AQStatusHelper.Warning)).Select(r => r.FileName));
        // Both filters must pass: "site" matches site.dwg, but that row is Ready, not Error.
        Assert.DoesNotContain(rows, r => ImportManagerEngine.Matches(r, "site", AQStatusHelper.Error));
        // Whitespace-only search combined with StatusAll lets every row through.
        Assert.Equal(3, rows.Count(r => ImportManagerEngine.Matches(r, "  ", ImportManagerEngine.StatusAll)));
    }

    [Fact]
    public void ReloadSkipsImportsAndLeavesNoTransactionOpenWhenRevitRefuses()
    {
        Model m = Build();

        // An import type has no link to reload, so nothing is counted.
        Assert.Equal(0, ImportManagerEngine.ReloadLinks(m.Doc, new[] { m.ImportType.Id }));
        // Reloading the real link fails here with NotSupportedException, and the exception reaches
        // the caller.
        Assert.Throws<NotSupportedException>(() => ImportManagerEngine.ReloadLinks(m.Doc, new[] { m.PresentType.Id, m.PresentType.Id }));
        Assert.False(m.Doc.IsModifiable);
    }
}

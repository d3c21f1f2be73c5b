/*
 * Tests the sheet tools: file names built from naming tokens, export runs that report each row's
 * status through a callback, combined PDF printing, name sanitising and claiming, natural ordering
 * of sheet numbers, and writing a print order into a named sheet set. Each test builds its own
 * document through Sheets() and uses its own temp folder. In these runs Document.Export,
 * Document.ExportImage and PrintManager.SubmitPrint fail, so the export tests check the status
 * text, the folders and the print settings left behind rather than any exported file.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class AQProSheetTests
{
    /// <summary>
    /// Fresh document with sheets A101 Plan, A102 Sections and A110 Details, added in one
    /// transaction that is committed and disposed before the tests use it.
    /// </summary>
    private static (Document doc, ViewSheet a101, ViewSheet a102, ViewSheet a110) Sheets()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        var a101 = doc.Add(new ViewSheet { SheetNumber = "A101", Name = "Plan" });
        var a102 = doc.Add(new ViewSheet { SheetNumber = "A102", Name = "Sections" });
        var a110 = doc.Add(new ViewSheet { SheetNumber = "A110", Name = "Details" });
        t.Commit();
        return (doc, a101, a102, a110);
    }

    /// <summary>
    /// One export row for a sheet and a format. With an empty customName, FileNameFor falls back to
    /// its default, "A101 - Plan" for A101; "A101/ABC" is used instead, with the slash turned into
    /// "_".
    /// </summary>
    private static ExportProgressModel Row(ViewSheet sheet, string format, string customName = "") =>
        new(new ExportItemModel(sheet, "A1", "", "", true) { CustomFileName = customName }, format);

    [Fact]
    public void FileNamesAreBuiltFromTokensSkippingEmptyValuesAndResolvingDates()
    {
        // Traced result: "A101" comes first, followed by "-". Checked By resolves to "", so it is
        // dropped together with its brackets and separator. The fixed text gives "ABC", the YYMMDD
        // token gives "250305" from now, and Drawn By resolves to null and so appears under its
        // own name.
        var tokens = new List<NamingTokenModel>
        {
            new("Sheet Number", "", "", "-"),
            new("Checked By", "(", ")", "_"),
            new(NamingTokenModel.FixedTextSentinel, "ABC"),
            new("YYMMDD (current)", "", "", "-"),
            new("Drawn By"),
        };
        var now = new DateTime(2025, 3, 5, 14, 7, 0);
        // Date tokens are tried first, because ResolveDateToken gives null for any name that is
        // not a date token (see "Sheet Name" below). The rest fall to fixed test values, and any
        // other name gives null.
        string Resolve(string p) => CustomFileNameViewModel.ResolveDateToken(p, now)
            ?? (p == "Sheet Number" ? "A101" : p == "Checked By" ? "" : null);

        Assert.Equal("A101-ABC-250305-Drawn By", CustomFileNameViewModel.BuildFileName(tokens, false, Resolve));
        Assert.Equal("14", CustomFileNameViewModel.ResolveDateToken("Hour (current) - 2 digits", now));
        Assert.Null(CustomFileNameViewModel.ResolveDateToken("Sheet Name", now));

        var (_, a101, _, _) = Sheets();
        Assert.Equal("A101 - Plan", AQProSheetEngine.FileNameFor(Row(a101, "PDF")));
        Assert.Equal("A101_ABC", AQProSheetEngine.FileNameFor(Row(a101, "PDF", "A101/ABC")));
    }

    [Fact]
    public void AnExportRunReportsEachRowAndTheStandInRefusalInItsStatus()
    {
        var (doc, a101, a102, _) = Sheets();
        string folder = Directory.CreateTempSubdirectory("fenbevel-export").FullName;
        // SplitByFormat puts each format in its own subfolder. With UseSystemPrinter off, PDF rows
        // go through Document.Export rather than PrintManager, as the error text checked below
        // shows.
        var fmt = new FormatSettingsModel { ExportDwg = true, ExportImg = true, SplitByFormat = true };
        fmt.PdfSettings.UseSystemPrinter = false;
        var rows = new List<ExportProgressModel> { Row(a101, "DWG"), Row(a101, "IMG"), Row(a101, "PDF"), Row(a102, "PDF") };
        var reports = new List<(ExportProgressModel row, string status)>();

        new AQProSheetEngine(doc).ExportItems(rows, fmt, folder, (row, status) => { reports.Add((row, status)); row.Progress = status; });

        // Two reports per row, 4 rows × 2 = 8: the first is StatusExporting and the last is the
        // error left in Progress.
        Assert.Equal(8, reports.Count);
        Assert.All(rows, r => Assert.Equal(AQProSheetEngine.StatusExporting, reports.First(x => x.row == r).status));
        Assert.StartsWith("Error: Document.Export (DWG)", rows[0].Progress);
        Assert.StartsWith("Error: Document.ExportImage", rows[1].Progress);
        Assert.StartsWith("Error: Document.Export (PDF)", rows[2].Progress);
        // The DWG and IMG subfolders exist even though every export failed, and no file is left
        // anywhere under the folder.
        Assert.True(Directory.Exists(Path.Combine(folder, "DWG")) && Directory.Exists(Path.Combine(folder, "IMG")));
        Assert.Empty(Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void CombinedPdfRowsShareOneStatusAndPrintingNeedsAChosenPrinter()
    {
        var (doc, a101, a102, a110) = Sheets();
        string folder = Directory.CreateTempSubdirectory("fenbevel-export").FullName;
        var fmt = new FormatSettingsModel();
        fmt.PdfSettings.CombineFiles = true;
        fmt.PdfSettings.SelectedPrinter = "";
        // Two PDF rows to be combined and one DWG row; SelectedPrinter is emptied so the combined
        // print fails on the printer check.
        var rows = new List<ExportProgressModel> { Row(a101, "PDF"), Row(a102, "PDF"), Row(a110, "DWG") };
        var order = new List<string>();

        new AQProSheetEngine(doc).ExportItems(rows, fmt, folder, (row, status) => { order.Add(row.Number + ":" + status); row.Progress = status; });

        // The DWG row's Exporting report comes first. The PDF rows' Exporting reports come third
        // and fourth, in row order.
        Assert.Equal("A110:Exporting...", order[0]);
        Assert.Equal(new[] { "A101:Exporting...", "A102:Exporting..." }, order.Skip(2).Take(2));
        // A missing printer gives one error, which is copied to every row of the combined PDF.
        Assert.Equal("Error: No printer is selected.", rows[0].Progress);
        Assert.Equal(rows[0].Progress, rows[1].Progress);

        fmt.PdfSettings.SelectedPrinter = "PDF Printer";
        // With a printer named, the rerun gets as far as SubmitPrint. The combined file name under
        // the export folder and the two-sheet set are left on the document's PrintManager.
        new AQProSheetEngine(doc).ExportItems(rows.Take(2).ToList(), fmt, folder, (row, status) => row.Progress = status);
        Assert.StartsWith("Error: PrintManager.SubmitPrint", rows[0].Progress);
        Assert.Equal(Path.Combine(folder, "Combined_Export.pdf"), doc.PrintManager.PrintToFileName);
        Assert.Equal(2, doc.PrintManager.ViewSheetSetting.CurrentViewSheetSet.Views.Size);
    }

    [Fact]
    public void FileNamesAreSanitisedAndSuffixesAvoidNamesAlreadyTaken()
    {
        // Trace: ':', '/', '*' and '?' each become '_', giving "A_1_2__. ", and then the trailing
        // dot and space are trimmed. A name that trims to nothing, or null, takes the fallback
        // "x".
        Assert.Equal("A_1_2__", AQProSheetEngine.SanitizeFileName("A:1/2*?. ", "x"));
        Assert.Equal("x", AQProSheetEngine.SanitizeFileName(" .. ", "x"));
        Assert.Equal("x", AQProSheetEngine.SanitizeFileName(null, "x"));
        // A tab is replaced with '_' as well.
        Assert.Equal("a_b", AQProSheetEngine.SanitizeFileName("a\tb", "x"));

        string dir = Directory.CreateTempSubdirectory("fenbevel-names").FullName;
        File.WriteAllText(Path.Combine(dir, "Plan.pdf"), "");
        // The set of claimed names is shared across calls and compares names ignoring case.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Plan.pdf already exists on disk, so the first claim gets the suffix -01. The numbering
        // then goes on to -02 for "plan", which differs from it only in case.
        Assert.Equal("Plan-01", AQProSheetEngine.ClaimName(dir, "Plan", ".pdf", true, used));
        Assert.Equal("plan-02", AQProSheetEngine.ClaimName(dir, "plan", ".pdf", true, used));
        // A different extension does not clash with Plan.pdf. With the fourth argument false, the
        // name is returned unchanged even though the file exists.
        Assert.Equal("Plan", AQProSheetEngine.ClaimName(dir, "Plan", ".dwg", true, used));
        Assert.Equal("Plan", AQProSheetEngine.ClaimName(dir, "Plan", ".pdf", false, used));
    }

    [Fact]
    public void SheetNumbersSortInNaturalOrder()
    {
        // Traced order: null sorts first. Letters are compared ignoring case and digit runs by
        // value, so under A the order is 1 < 1b < 2 < 002 < 10, and B01 comes last. Leading zeros
        // do not count, as the A007/a7 check shows.
        var numbers = new List<string> { "A10", "a2", "A1b", "A1", null, "B01", "A002" };
        numbers.Sort(SheetOrderNaturalComparer.Instance);

        Assert.Equal(new[] { null, "A1", "A1b", "a2", "A002", "A10", "B01" }, numbers);
        Assert.Equal(0, SheetOrderNaturalComparer.Instance.Compare("A007", "a7"));
    }

    [Fact]
    public void APrintOrderIsWrittenToTheNamedSetAndReadBack()
    {
        var (doc, a101, a102, a110) = Sheets();
        using (var t = new Transaction(doc, "Set"))
        {
            t.Start();
            var vss = doc.PrintManager.ViewSheetSetting;
            var views = new ViewSet();
            // The three sheets go into the current set in the order A101, A102, A110, and SaveAs
            // stores that set under the name "Issue 1".
            foreach (View v in new View[] { a101, a102, a110 }) views.Insert(v);
            vss.CurrentViewSheetSet.Views = views;
            vss.SaveAs("Issue 1");
            t.Commit();
        }
        ViewSheetSet set = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().Single();
        Assert.Equal(new[] { a101.Id, a102.Id, a110.Id }, SheetOrderEngine.GetOrder(set));

        // The set is found even though "ISSUE 1" differs in case. ElementId 9 is not a sheet of
        // the set and is skipped, so 3 ids are written in the order given.
        int written = SheetOrderEngine.ApplyOrder(doc, "ISSUE 1", new[] { a110.Id, a101.Id, new ElementId(9), a102.Id });

        Assert.Equal(3, written);
        Assert.Equal(new[] { a110.Id, a101.Id, a102.Id }, SheetOrderEngine.GetOrder(set));
        var model = new ViewSheetSetModel(set.Name, SheetOrderEngine.GetOrder(set).Select(id => id.Value));
        Assert.Equal(0, model.IndexOf(a110.Id));
        // An id that is not in the model's list gets int.MaxValue, not -1.
        Assert.Equal(int.MaxValue, model.IndexOf(new ElementId(9)));

        // An unknown set name throws, and so does an order holding no sheet of the set. Afterwards
        // the document is left with no open transaction.
        Assert.Throws<InvalidOperationException>(() => SheetOrderEngine.ApplyOrder(doc, "Missing", new[] { a101.Id }));
        Assert.Throws<InvalidOperationException>(() => SheetOrderEngine.ApplyOrder(doc, "Issue 1", new[] { new ElementId(9) }));
        Assert.False(doc.IsModifiable);
        Assert.Empty(SheetOrderEngine.GetOrder(null));
    }
}

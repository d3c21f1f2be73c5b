/*
 * Covers shared helpers: per-tool settings that save, load and reset under a tool name; batch runs
 * that open a transaction for each group of items; and the catalog that maps a command class to a
 * tool id.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class SharedHelperTests
{
    private sealed class SampleSettings : AQToolSettings
    {
        public string SearchText { get; set; }
        public int Count { get; set; }
    }

    [Fact]
    public void ToolSettingsKeepTheirValuesAcrossSaveAndLoad()
    {
        // A fresh tool name keeps this run away from settings saved earlier.
        string tool = "SampleTool" + Guid.NewGuid().ToString("N");
        new SampleSettings { SearchText = "a", Count = 3 }.Save(tool);

        SampleSettings loaded = AQToolSettings.Load<SampleSettings>(tool);

        Assert.Equal("a", loaded.SearchText);
        Assert.Equal(3, loaded.Count);
        AQSettingsManager.Reset(tool);
        // After Reset, Load gives a default instance, so the string is null.
        Assert.Null(AQToolSettings.Load<SampleSettings>(tool).SearchText);
    }

    [Fact]
    public void RunInBatchesProcessesEveryItemInsideATransaction()
    {
        var doc = new Document();
        var seen = new List<int>();

        // Five items in batches of 2 give 3 batches (2, 2, 1); item 3 returns false, which leaves
        // 4 successes.
        AQBatchResult result = AQBatchTransactionUtils.RunInBatches(doc, new[] { 1, 2, 3, 4, 5 }, "Group", "Batch", 2, i =>
        {
            Assert.True(doc.IsModifiable);
            seen.Add(i);
            return i != 3;
        }, new DCQDeleteWarningSuppressor());

        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, seen);
        Assert.Equal(4, result.SuccessfulItems);
        Assert.Equal(3, result.BatchCount);
        // Every batch transaction is closed once the run ends.
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void RunInBatchesRollsBackAndRethrowsWhenAnItemThrows()
    {
        var doc = new Document();

        // Item 3 throws in the second batch; that batch is rolled back and the same exception
        // reaches the caller.
        Assert.Throws<InvalidOperationException>(() => AQBatchTransactionUtils.RunInBatches(doc, new[] { 1, 2, 3 }, "Group", "Batch", 2,
            i => i == 3 ? throw new InvalidOperationException() : true));
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void CatalogMapsARibbonButtonsClassToItsIdAndBack()
    {
        Assert.Equal("PurgeView", AQToolCatalog.ByCommandClass("FenbeVel.PureViewCmd").Id);
        Assert.Equal("FenbeVel.DisAllowWallJoinCmd", AQToolCatalog.ById("DisAllow Wall Join").CommandClass);
        Assert.Equal("Dis/Allow Wall Join", AQToolCatalog.ById("DisAllow Wall Join").DisplayName);
        // Catalog lookups return null for these ids and classes, here the account id and the
        // self-test command class.
        Assert.Null(AQToolCatalog.ById("AQAccount"));
        Assert.Null(AQToolCatalog.ByCommandClass("FenbeVel.AQSelfTestCmd"));
    }
}

namespace FenbeVel.Tests;

public class RoofTileTests
{
    [Fact]
    public void RowsStartBelowTheEaveByTheOverhangAndStepByTheExposedLength()
    {
        var options = new RoofTileExecuteOptions { TileWidthFeet = 1, TileLengthFeet = 1.5, HeadLapFeet = 0.5, EaveOverhangFeet = 0.25, RowOffsetPercent = 50 };

        var cells = RoofTileEngine.LayoutTileRows(options, 1, 1.5, 0.9, 1.0, 0, 3, 0, 2);

        // Rows at 0.5, 1.5 and 2.5 (the last one's lower edge, 1.75, still lies on the face).
        Assert.Equal(new[] { 0.5, 1.5, 2.5 }, cells.Select(c => c.Y).Distinct());
        // Odd rows shift by half the column pitch; every row starts at or before the face edge.
        Assert.Equal(0.5, cells.First(c => c.Row == 0).X, 9);
        Assert.Equal(0.05, cells.First(c => c.Row == 1).X, 9);
        Assert.All(cells.GroupBy(c => c.Row), row => Assert.True(row.First().X - 0.5 <= 1e-9));
        Assert.All(cells.GroupBy(c => c.Row), row => Assert.True(row.Last().X + 0.5 >= 3));
    }

    [Fact]
    public void AHalfTileStartShiftsEveryRowByHalfATile()
    {
        var full = new RoofTileExecuteOptions { RowOffsetPercent = 0 };
        var half = new RoofTileExecuteOptions { RowOffsetPercent = 0, StartRowMode = "Half Tile" };

        var a = RoofTileEngine.LayoutTileRows(full, 1, 1, 1, 1, 0, 3, 0, 1);
        var b = RoofTileEngine.LayoutTileRows(half, 1, 1, 1, 1, 0, 3, 0, 1);

        Assert.Equal(0.5, a.First().X, 9);
        Assert.Equal(0.0, b.First().X, 9);
        Assert.Equal(3, a.Count(c => c.Row == 0));
        Assert.Equal(4, b.Count(c => c.Row == 0));
    }
}

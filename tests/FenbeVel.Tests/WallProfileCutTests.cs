namespace FenbeVel.Tests;

public class WallProfileCutTests
{
    private static double[] Edge(double x0, double y0, double x1, double y1) =>
        new double[] { 0, x0, y0, 0, x1, y1, 0, (x0 + x1) / 2, (y0 + y1) / 2, 0 };

    private static List<List<double[]>> Loop(params (double X, double Y)[] corners) =>
        new List<List<double[]>> { corners.Select((c, i) => Edge(c.X, c.Y, corners[(i + 1) % corners.Length].X, corners[(i + 1) % corners.Length].Y)).ToList() };

    private static List<List<double[]>> Square(double size) => Rect(size, size);

    private static List<List<double[]>> Rect(double length, double height) => Loop((0, 0), (length, 0), (length, height), (0, height));

    private static List<List<double[]>> Notched(double size, double from, double to, double depth) => Notched(size, size, from, to, depth);

    /// <summary>A wall elevation (x along the wall, y up) with a notch cut down from its top.</summary>
    private static List<List<double[]>> Notched(double length, double height, double from, double to, double depth) =>
        Loop((0, 0), (length, 0), (length, height), (to, height), (to, height - depth), (from, height - depth), (from, height), (0, height));

    [Fact]
    public void WallProfileCutOutlineIsRebasedToTheUncutProfile()
    {
        List<List<double[]>> merged = AQWallCutRebase.Merge(Square(10), Notched(10, 4, 6, 2), Notched(10, 4, 6, 2));

        List<double[]> loop = Assert.Single(merged);
        Assert.Equal(6, loop.Count);
        Assert.All(loop, e => Assert.True(e[2] == 0 && e[5] == 0 || e[2] == 10 && e[5] == 10 || e[1] == e[4] && (e[1] == 0 || e[1] == 10)));
        for (int i = 0; i < loop.Count; i++)
            Assert.Equal(loop[i][4], loop[(i + 1) % loop.Count][1], 9);
    }

    [Fact]
    public void RebaseFollowsALengthenedWallAndRefusesOverlappingManualEdits()
    {
        List<List<double[]>> resized = AQWallCutRebase.ResizeAndMerge(Square(3000), Notched(3000, 1000, 2000, 500),
            Notched(3600, 3000, 1000, 2000, 500), 3000, 3600, 0);
        Assert.Contains(Assert.Single(resized), e => e[1] == 3600 && e[4] == 3600);

        // The manual edit moved the notch the cut made: the cut can no longer be told apart.
        Assert.Throws<InvalidOperationException>(() => AQWallCutRebase.Merge(Square(10), Notched(10, 4, 6, 2), Notched(10, 3, 6, 2)));
        Assert.Throws<InvalidOperationException>(() => AQWallCutRebase.ResizeAndMerge(Square(10), Square(10), Square(10), 0, 10, 0));
    }

    [Fact]
    public void ClashRowsTickOnlyWhatCanBeCutAndShowRoundedSizes()
    {
        var ready = new WallClashRow(new WallClashItem { Status = WallCutStatus.ReadySketch, WidthMm = 199.6, HeightMm = 300.2 });
        var manual = new WallClashRow(new WallClashItem { Status = WallCutStatus.NeedManualEdit });
        manual.IsSelected = true;

        Assert.True(ready.IsSelected);
        Assert.False(manual.IsSelected);
        Assert.Equal("200 × 300", ready.SizeText);
        Assert.Equal(0, new WallCutResult { VolumeBeforeMm3 = 500, VolumeAfterMm3 = 620 }.RemovedVolumeMm3);
    }
}

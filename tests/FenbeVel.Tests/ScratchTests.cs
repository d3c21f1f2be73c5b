using System.Globalization;
namespace FenbeVel.Tests;
public class ScratchTests
{
    [Fact] public void Cult() { var c = new CultureInfo("vi-VN"); Assert.Equal("2,5", 2.5.ToString("0.##", c)); }
    [Fact] public void LoBan() {
        foreach (var mm in new[]{800.0, 2000.0}) { var a = AQLoBanCalculator.Analyze(mm, AQLoBanProfileKind.ClearOpening);
        Console.WriteLine($"{mm}: {a.PalaceName}/{a.SmallPalaceName} good={a.IsGood} b={a.IsBoundary} below={a.NextGoodBelowMm} above={a.NextGoodAboveMm} near={a.NearestGoodMm} d={a.DeltaToNearestGoodMm}"); }
        var x = AQLoBanCalculator.Analyze(522*3+65.25*4+0.2, AQLoBanProfileKind.ClearOpening);
        Console.WriteLine($"{x.MeasurementMm}: {x.PalaceName} good={x.IsGood} b={x.IsBoundary}");
    }
}

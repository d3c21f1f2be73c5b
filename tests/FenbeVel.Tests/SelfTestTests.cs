/*
 * Runs the self-test command end to end and checks the report it writes to the desktop, then
 * checks the cases it scores and the fingerprint built from their results.
 */
using Autodesk.Revit.UI;

namespace FenbeVel.Tests;

public class SelfTestTests
{
    /// <summary>
    /// The subclass exists only to reach ExecuteCommand without the ribbon.
    /// </summary>
    private sealed class SelfTestCommand : AQSelfTestCmd
    {
        public Result Run(UIApplication app) => ExecuteCommand(app);
    }

    [Fact]
    public void SelfTestCommandWritesAReportWhereEveryScoredCasePasses()
    {
        Result result = new SelfTestCommand().Run(new UIApplication());

        Assert.Equal(Result.Succeeded, result);
        string report = File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FenbeVel-SelfTest", "selftest-revit2027.txt"));
        Assert.Contains("Cham diem: 6/6 dat", report);
        Assert.DoesNotContain("[FAIL]", report);
        // The report's fingerprint must equal one from a fresh Run, so the case results are
        // repeatable.
        Assert.Contains("VAN TAY: " + AQSelfTest.Fingerprint(AQSelfTest.Run()), report);
    }

    [Fact]
    public void CasesGiveTheirGeometricResultsAndAStableFingerprint()
    {
        List<AQSelfTest.Case> cases = AQSelfTest.Run();

        Assert.All(cases, c => Assert.True(c.IsPass, c.Name + ": " + c.Actual));
        Assert.Equal("(0.000000, 5.000000, 0.000000)", cases.Single(c => c.Name == "Cung tron cat duong thang").Actual);
        Assert.Equal("(10.000000, 0.000000, 0.000000)", cases.Single(c => c.Name == "Cham nhau tai dau mut").Actual);
        string fingerprint = AQSelfTest.Fingerprint(cases);
        Assert.Matches("^[0-9A-F]{16}$", fingerprint);
        Assert.Equal(fingerprint, AQSelfTest.Fingerprint(AQSelfTest.Run()));
        cases[0].Actual = "(khong co diem)";
        // Changing one case's Actual changes the fingerprint, so the fingerprint depends on the
        // results as well as the case names.
        Assert.NotEqual(fingerprint, AQSelfTest.Fingerprint(cases));
    }
}

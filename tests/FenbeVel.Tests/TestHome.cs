using System.Runtime.CompilerServices;

namespace FenbeVel.Tests;

/// <summary>Per-user files (licence cache, Desktop reports) go to a scratch home, not the user's.</summary>
internal static class TestHome
{
    [ModuleInitializer]
    internal static void Init()
    {
        string home = Path.Combine(Path.GetTempPath(), "fenbevel-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }
}

/*
 * Checks that the add-in manifest points at the Start class of the built assembly. It also checks
 * that the ribbon catalog and the gated command classes name exactly the same types.
 */
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using FenbeVel.Lib;

namespace FenbeVel.Tests;

public class StartTests
{
    [Fact]
    public void AddinManifestNamesTheStartClassOfFenbeVelDll()
    {
        string manifest = Path.Combine(AppContext.BaseDirectory, "FenbeVel.addin");
        XElement addIn = XDocument.Load(manifest).Root.Element("AddIn");
        Assembly fenbeVel = typeof(AQRibbonApp).Assembly;

        Assert.Equal("Application", addIn.Attribute("Type").Value);
        // Backslashes are swapped for slashes so that Path.GetFileName finds the file name on any
        // platform.
        Assert.Equal(fenbeVel.GetName().Name + ".dll", Path.GetFileName(addIn.Element("Assembly").Value.Replace('\\', '/')));
        Type start = fenbeVel.GetType(addIn.Element("FullClassName").Value);
        Assert.NotNull(start);
        Assert.True(typeof(IExternalApplication).IsAssignableFrom(start));
        Assert.True(Guid.TryParse(addIn.Element("AddInId").Value, out _));
    }

    [Fact]
    public void EveryRibbonButtonRunsAGatedCommandOfTheBuildAndNoOtherCommandIsGated()
    {
        Type[] types;
        // Windows and controls derive from WPF types, which do not load here.
        try { types = typeof(AQRibbonApp).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        // AQSelfTestCmd is left out of the comparison; every other concrete AQCommandBase type
        // must appear in the catalog.
        var commands = types
            .Where(t => typeof(AQCommandBase).IsAssignableFrom(t) && !t.IsAbstract && t != typeof(AQSelfTestCmd)).ToList();

        // The catalog is a private static array, read here by reflection.
        var catalog = (AQToolInfo[])typeof(AQToolCatalog).GetField("_tools", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Both sides are sorted and compared as sequences, so a missing, extra or repeated class
        // name fails the test.
        Assert.Equal(catalog.Select(t => t.CommandClass).OrderBy(n => n), commands.Select(t => t.FullName).OrderBy(n => n));
    }
}

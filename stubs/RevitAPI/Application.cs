// Stand-in for the Revit API (Autodesk.Revit.ApplicationServices), written for FenbeVel from its call sites; not Autodesk's code.
namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The Revit session as seen by a command.</summary>
    public partial class Application
    {
        public string VersionNumber { get; set; } = "2027";
    }

    /// <summary>The Revit session as seen by an add-in at start-up.</summary>
    public partial class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2027";
    }
}

// Stand-in for the Revit API (Autodesk.Revit.UI start-up application and ribbon), written for FenbeVel from its call sites; not Autodesk's code.
namespace Autodesk.Revit.UI
{
    /// <summary>The Revit session as an add-in sees it at start-up and shut-down.</summary>
    public class UIControlledApplication
    {
        public UIControlledApplication() : this(new Autodesk.Revit.ApplicationServices.ControlledApplication()) { }
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication application) { ControlledApplication = application; }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
    }
}

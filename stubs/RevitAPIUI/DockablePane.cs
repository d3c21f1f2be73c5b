// Stand-in for the Revit API (Autodesk.Revit.UI dockable panes), written for FenbeVel from its call sites; not Autodesk's code.
namespace Autodesk.Revit.UI
{
    public class DockablePane
    {
        public string Title { get; private set; }
        public bool IsShown { get; private set; }
        public void SetTitle(string title) { Title = title; }
        public string GetTitle() => Title;
        public void Show() { IsShown = true; }
        public void Hide() { IsShown = false; }
        public bool IsValidObject => true;
    }
}

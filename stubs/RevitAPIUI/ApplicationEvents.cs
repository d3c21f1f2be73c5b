// Stand-in for the Revit API (Autodesk.Revit.UI application and document events), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Raises SelectionChanged, as Revit does when the user selects (sender: the session).</summary>
        public void RaiseSelectionChanged(SelectionChangedEventArgs e) => SelectionChanged?.Invoke(this, e);
    }

    public partial class UIDocument
    {
        private UIApplication _application;

        /// <summary>The session showing this document; a new one (with this as its active document) when none was set.</summary>
        public UIApplication Application
        {
            get => _application ??= new UIApplication { ActiveUIDocument = this };
            set => _application = value;
        }
    }
}

// Stand-in for the Revit API (Autodesk.Revit.UI session events, view requests), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
#pragma warning disable CS0067 // Raised by Revit when the user changes the selection; the stand-in has no user.
        public event EventHandler<Autodesk.Revit.UI.Events.SelectionChangedEventArgs> SelectionChanged;
#pragma warning restore CS0067
    }

    public partial class UIDocument
    {
        private UIApplication _application;

        /// <summary>The session the document is open in.</summary>
        public UIApplication Application => _application ??= new UIApplication { ActiveUIDocument = this };

        /// <summary>Makes the view the active one (Revit does so once the command returns).</summary>
        public void RequestViewChange(View view) => ActiveView = view ?? throw new ArgumentNullException(nameof(view));

        /// <summary>Zooms to the elements; the stand-in has no screen.</summary>
        public void ShowElements(ElementId elementId) { }
        public void ShowElements(Element element) { }
    }
}

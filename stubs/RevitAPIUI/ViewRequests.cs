// Stand-in for the Revit API (Autodesk.Revit.UI session events, view requests), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        /// <summary>Makes the view the active one (Revit does so once the command returns).</summary>
        public void RequestViewChange(View view) => ActiveView = view ?? throw new ArgumentNullException(nameof(view));

        /// <summary>Zooms to the elements; the stand-in has no screen.</summary>
        public void ShowElements(ElementId elementId) { }
        public void ShowElements(Element element) { }
    }
}

// Stand-in for the Revit API (Autodesk.Revit.UI documents and selection events), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public void OnSelectionChanged(SelectionChangedEventArgs args) => SelectionChanged?.Invoke(this, args);
    }
}

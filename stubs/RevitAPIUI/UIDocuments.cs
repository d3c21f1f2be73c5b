// Stand-in for the Revit API (Autodesk.Revit.UI documents), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public void ShowElements(ICollection<ElementId> elementIds) =>
            throw new NotSupportedException("UIDocument.ShowElements needs Revit's views to zoom to the elements.");
    }
}

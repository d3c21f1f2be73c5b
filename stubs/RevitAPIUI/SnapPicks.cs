// Stand-in for the Revit API (Autodesk.Revit.UI.Selection), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        public XYZ PickPoint(ObjectSnapTypes snapSettings) => throw Cancelled();
    }
}

// Stand-in for the Revit API (Autodesk.Revit.UI application and document), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
    }

    public partial class UIDocument
    {
    }
}

// Stand-in for the Revit API (Autodesk.Revit.UI views and the document's session), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>A view window open on the screen.</summary>
    public partial class UIView
    {
    }

    public partial class UIDocument
    {
    }

    public partial class UIApplication
    {
    }
}

// Stand-in for the Revit API (Autodesk.Revit.DB railings), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Opening a family for editing needs Revit.</summary>
        public Document EditFamily(Family loadedFamily) => throw new NotSupportedException("Document.EditFamily");

        public bool Close(bool saveModified) => true;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class RailingType : Autodesk.Revit.DB.ElementType { }

    /// <summary>A railing along a path, of a type, on a level.</summary>
    public partial class Railing : Autodesk.Revit.DB.Element
    {
        public Autodesk.Revit.DB.CurveLoop Path { get; private set; }
    }
}

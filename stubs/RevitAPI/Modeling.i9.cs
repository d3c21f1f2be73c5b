// Stand-in for the Revit API (Autodesk.Revit.DB solids, direct shapes and railings), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
    }

    public abstract partial class Curve
    {
    }

    public partial class Solid
    {
    }

    public partial class Edge
    {
    }

    public partial class PlanarFace
    {
    }

    public partial class SolidOptions
    {
    }

    /// <summary>Making solids is the geometry kernel's work.</summary>
    public static partial class GeometryCreationUtilities
    {
    }

    public static partial class BooleanOperationsUtils
    {
    }

    public partial class DirectShape
    {
    }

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

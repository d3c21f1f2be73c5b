// Stand-in for the Revit API (Autodesk.Revit.UI.Selection point picking), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    [Flags]
    public enum ObjectSnapTypes
    {
        None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16,
        Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512,
    }

    public partial class Selection
    {
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => throw Cancelled();
    }
}

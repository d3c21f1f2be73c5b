using Autodesk.Revit.DB;
using System;

namespace FenbeVel.WPF.BeldaTra
{
    /// <summary>
    /// Source param đến từ đâu trong Revit.
    /// </summary>
    public enum AQParamSource
    {
        /// <summary>
        /// Explicit values fix each source's number, so reordering members keeps stored or compared
        /// values stable.
        /// </summary>
        BuiltIn = 0,
        Shared = 1,
        Project = 2
    }

    /// <summary>
    /// Scope param theo Revit API.
    /// </summary>
    public enum AQParamScope
    {
        /// <summary>
        /// Instance means per-element values; Type means one value shared by every element of that
        /// type.
        /// </summary>
        Instance = 0,
        Type = 1
    }
}

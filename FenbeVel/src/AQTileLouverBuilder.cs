/*
 * Turns two or more profile loops into a solid: it tries a loft first, and if that throws it
 * extrudes the first profile straight toward the last profile's plane origin. It returns null when
 * fewer than two profiles are given or both attempts fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Builds louver tile geometry via native Revit solid commands.
    /// </summary>
    public static class AQTileLouverBuilder
    {
        /// <summary>
        /// RECTANGLE ONLY: Build louver tile via loft of 2 (or 3) profiles.
        /// </summary>
        public static Solid BuildRectLoftedLouver(
            List<CurveLoop> profiles,
            ElementId materialId = null)
        {
            if (profiles == null || profiles.Count < 2) return null;

            // A missing material becomes InvalidElementId.
            ElementId matId = materialId ?? ElementId.InvalidElementId;
            try
            {
                return GeometryCreationUtilities.CreateLoftGeometry(
                    profiles,
                    new SolidOptions(matId, ElementId.InvalidElementId));
            }
            catch
            {
                try
                {
                    // For the fallback, the distance and direction between the first and last
                    // plane origins set the extrusion length.
                    XYZ p0 = profiles.First().GetPlane().Origin;
                    XYZ p1 = profiles.Last().GetPlane().Origin;
                    double totalH = p0.DistanceTo(p1);
                    XYZ dir = (p1 - p0).Normalize();
                    return GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { profiles.First() },
                        dir,
                        totalH,
                        new SolidOptions(matId, ElementId.InvalidElementId));
                }
                catch
                {
                    // Both attempts failed, so the caller gets null.
                    return null;
                }
            }
        }
    }
}

/*
 * Settings for one run: a slab, the target elements, and point, elevation and boundary options; it
 * does no validation itself.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
   public sealed class ToposolidProRequest
   {
       public ElementId SlabId { get; set; }
       public IReadOnlyList<ElementId> TargetIds { get; set; }
       public bool AddCornerPoints { get; set; }
       public bool AddIntermediatePoints { get; set; }
       /// <summary>
       /// Feet are Revit's internal length unit; nothing here keeps this value positive.
       /// </summary>
       public double IntermediateSpacingFeet { get; set; }
       public PointElevationMode ElevationMode { get; set; }
       public double ElevationOffsetFeet { get; set; }
       public BoundaryMode BoundaryMode { get; set; }
   }
}

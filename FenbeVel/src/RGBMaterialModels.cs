/*
 * Plain data holders for the RGB material tool: one describes a material's name, category and
 * element counts, and its colour strings; the other tallies an update run and records colours
 * applied per key.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public sealed class RGBMaterialInfo
    {
        /// <summary>
        /// Nullable, so an entry may lack a material id.
        /// </summary>
        public ElementId? MaterialId { get; set; }

        public string Name { get; set; }

        public string CategoryNames { get; set; }

        public int ElementCount { get; set; }

        /// <summary>
        /// Both category maps are keyed by category id as a long and start empty rather than null.
        /// </summary>
        public Dictionary<long, string> CategoryNameById { get; set; } = new Dictionary<long, string>();

        public Dictionary<long, int> ElementCountByCategoryId { get; set; } = new Dictionary<long, int>();

        public string CurrentRgb { get; set; }

        public string ShadingRgb { get; set; }

        public string SurfaceForegroundRgb { get; set; }

        public string SurfaceBackgroundRgb { get; set; }
    }

    public sealed class RGBMaterialResult
    {
        public int Updated { get; set; }

        public int Skipped { get; set; }

        public int Failed { get; set; }

        public Dictionary<long, Color> AppliedColors { get; } = new Dictionary<long, Color>();

        /// <summary>
        /// With counts 3, 1 and 0 this reads "Updated 3, skipped 1, failed 0."
        /// </summary>
        public string Summary => $"Updated {Updated}, skipped {Skipped}, failed {Failed}.";
    }
}

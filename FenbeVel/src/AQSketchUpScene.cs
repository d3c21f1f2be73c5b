using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    /// <summary>
    /// Neutral triangle-mesh scene for SketchUp export.
    /// </summary>
    public sealed class AQSketchUpScene
    {
        /// <summary>
        /// Units differ: the origin is in Revit internal feet, while mesh vertices are in inches.
        /// </summary>
        public System.Collections.Generic.List<AQSketchUpGroup> Groups { get; set; } = new();
        // ── Project Origin (Revit internal feet) ─────────────────────────────
        /// <summary>Origin X in Revit feet.</summary>
        public double OriginXFeet { get; set; }

        /// <summary>Origin Y in Revit feet.</summary>
        public double OriginYFeet { get; set; }

        /// <summary>Origin Z in Revit feet.</summary>
        public double OriginZFeet { get; set; }


        /// <summary>
        /// Assumes every mesh's Indices holds whole triangles. Integer division drops any leftover
        /// one or two indices.
        /// </summary>
        public int TriangleCount => Groups.Sum(g => g.Meshes.Sum(m => m.Indices.Count / 3));
    }

    public sealed class AQSketchUpGroup
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string LinkPath { get; set; }
        public List<AQSketchUpMesh> Meshes { get; set; } = new();
    }

    public sealed class AQSketchUpMesh
    {
        /// <summary>
        /// Flat list with three values per vertex, so vertex k is at [3k, 3k+1, 3k+2]. Indices
        /// refer to vertex numbers, not list positions.
        /// </summary>
        public List<double> VerticesInches { get; set; } = new(); // xyz triplets
        /// <summary>
        /// Each group of three indices forms one triangle.
        /// </summary>
        public List<int> Indices { get; set; } = new();
        public string MaterialKey { get; set; }
        public string MaterialName { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public double Transparency { get; set; }
    }
}

/*
 * Collects triangles into groups keyed by exact RGB colour plus transparency rounded to a byte.
 * The bounding box of all added vertices is kept up to date as triangles arrive. Each group holds
 * flat XYZ vertex data and index triples. Every triangle appends three fresh vertices, so vertices
 * are never shared between triangles. Translate shifts all vertices together with the stored
 * bounds.
 */
using System;
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>One material/color group of a <see cref="AQMesh"/>: its own vertex
    /// and index buffers.</summary>
    public sealed class AQMeshGroup
    {
        public string Name { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        /// <summary>
        /// Holds the transparency of the first triangle that created the group. Later triangles
        /// join when their rounded alpha matches.
        /// </summary>
        public double Transparency { get; set; }

        /// <summary>Flat XYZ triples.</summary>
        public List<double> Vertices { get; } = new List<double>();
        /// <summary>Triangle indices into <see cref="Vertices"/> (3 per triangle).</summary>
        public List<int> Indices { get; } = new List<int>();

        public int TriangleCount { get { return this.Indices.Count / 3; } }
    }

    /// <summary>
    /// Plain triangle geometry grouped by colour + transparency, with a running
    /// bounding box.
    /// </summary>
    public sealed class AQMesh
    {
        /// <summary>
        /// Keyed by the packed colour and alpha value built in AddTriangle.
        /// </summary>
        private readonly Dictionary<int, AQMeshGroup> _groups = new Dictionary<int, AQMeshGroup>();

        /// <summary>
        /// Min starts at MaxValue and max at MinValue, so the first vertex sets both bounds. An
        /// empty mesh keeps these inverted values.
        /// </summary>
        public double MinX { get; private set; } = double.MaxValue;
        public double MaxX { get; private set; } = double.MinValue;
        public double MinY { get; private set; } = double.MaxValue;
        public double MaxY { get; private set; } = double.MinValue;
        public double MinZ { get; private set; } = double.MaxValue;
        public double MaxZ { get; private set; } = double.MinValue;

        public IEnumerable<AQMeshGroup> Groups { get { return this._groups.Values; } }
        public int GroupCount { get { return this._groups.Count; } }
        public bool IsEmpty { get { return this.TriangleCount == 0; } }

        public int TriangleCount
        {
            get
            {
                int count = 0;
                foreach (AQMeshGroup group in this._groups.Values) { count += group.TriangleCount; }
                return count;
            }
        }

        /// <summary>Adds one triangle, grouped by colour + transparency.</summary>
        public void AddTriangle(byte r, byte g, byte b, double transparency,
                                double x0, double y0, double z0,
                                double x1, double y1, double z1,
                                double x2, double y2, double z2)
        {
            // Transparency is clamped to 0..1 and scaled to 0..255. Math.Round rounds to even by
            // default, so 0.5 gives 127.5, which becomes 128. Red fills the top byte, so red ≥ 128
            // makes the key negative, but each colour/alpha pair still maps to one distinct key.
            int a = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, transparency)) * 255.0);
            int key = (r << 24) | (g << 16) | (b << 8) | a;

            AQMeshGroup group;
            if (!this._groups.TryGetValue(key, out group))
            {
                group = new AQMeshGroup
                {
                    Name = string.Format("rgb-{0:X2}{1:X2}{2:X2}-a{3:X2}", r, g, b, a),
                    R = r,
                    G = g,
                    B = b,
                    Transparency = transparency
                };
                this._groups.Add(key, group);
            }

            // The index of the next vertex, taken before the three appends, so the indices point
            // at the vertices this triangle adds.
            int baseIndex = group.Vertices.Count / 3;
            this.Append(group, x0, y0, z0);
            this.Append(group, x1, y1, z1);
            this.Append(group, x2, y2, z2);
            group.Indices.Add(baseIndex);
            group.Indices.Add(baseIndex + 1);
            group.Indices.Add(baseIndex + 2);
        }

        private void Append(AQMeshGroup group, double x, double y, double z)
        {
            group.Vertices.Add(x);
            group.Vertices.Add(y);
            group.Vertices.Add(z);

            if (x < this.MinX) { this.MinX = x; }
            if (x > this.MaxX) { this.MaxX = x; }
            if (y < this.MinY) { this.MinY = y; }
            if (y > this.MaxY) { this.MaxY = y; }
            if (z < this.MinZ) { this.MinZ = z; }
            if (z > this.MaxZ) { this.MaxZ = z; }
        }

        /// <summary>Translates every vertex in place.</summary>
        public void Translate(double dx, double dy, double dz)
        {
            // Vertices are updated in place in each group's list, and the stored bounds are then
            // shifted by the same amounts.
            foreach (AQMeshGroup group in this._groups.Values)
            {
                List<double> v = group.Vertices;
                for (int i = 0; i < v.Count; i += 3)
                {
                    v[i] += dx;
                    v[i + 1] += dy;
                    v[i + 2] += dz;
                }
            }

            this.MinX += dx; this.MaxX += dx;
            this.MinY += dy; this.MaxY += dy;
            this.MinZ += dz; this.MaxZ += dz;
        }
    }
}

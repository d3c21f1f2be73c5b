/*
 * Adds a closed box to an AQMesh from easting, northing and height bounds, in whatever units the
 * caller passes. The corner table and the index list together define the twelve triangles, all in
 * opaque grey 170.
 */
using System;

namespace FenbeVel
{
    /// <summary>
    /// Hand-written box mesh: eight corners, twelve triangles.
    /// </summary>
    public static class EarthKmzMassing
    {
        private const byte Grey = 170;

        public static void Build(AQMesh target,
                                double minE, double maxE,
                                double minN, double maxN,
                                double minZ, double maxZ)
        {
            if (target == null) throw new ArgumentNullException("target");

            double[,] c =
            {
                { minE, minN, minZ }, { maxE, minN, minZ }, { maxE, maxN, minZ }, { minE, maxN, minZ },
                { minE, minN, maxZ }, { maxE, minN, maxZ }, { maxE, maxN, maxZ }, { minE, maxN, maxZ }
            };
            // Corners 0–3 are the bottom and 4–7 the top, in the same order. Each face is two
            // index triples, wound so the normal points outward: bottom 0,2,1 gives a downward
            // normal and top 4,5,6 an upward one.
            int[] tri =
            {
                0, 2, 1, 0, 3, 2,   // bottom
                4, 5, 6, 4, 6, 7,   // top
                0, 1, 5, 0, 5, 4,   // front
                1, 2, 6, 1, 6, 5,   // right
                2, 3, 7, 2, 7, 6,   // back
                3, 0, 4, 3, 4, 7    // left
            };
            for (int i = 0; i < tri.Length; i += 3)
            {
                int a = tri[i];
                int b = tri[i + 1];
                int d = tri[i + 2];
                target.AddTriangle(Grey, Grey, Grey, 0.0,
                    c[a, 0], c[a, 1], c[a, 2],
                    c[b, 0], c[b, 1], c[b, 2],
                    c[d, 0], c[d, 1], c[d, 2]);
            }
        }
    }
}

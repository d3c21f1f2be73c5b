/*
 * Serialises a mesh made of coloured groups into a COLLADA 1.4.1 document held in a string. ToXml
 * first runs Split, which cuts each group's triangle list into chunks whose vertices are
 * renumbered locally and capped at MaxVerticesPerGeometry. It then writes, in sequence, the asset
 * block, one effect and one material per group, one geometry per chunk, and a visual scene with
 * one node per chunk. Chunks keep their group's index, and that index links them back to their
 * material through "sym-" symbols. Positions and the per-triangle flat normals both pass through
 * Orient, so the chosen up axis changes the coordinates as well as the up_axis tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace FenbeVel
{
    /// <summary>
    /// Writes an exchange <see cref="AQMesh"/> as COLLADA 1.4.1 (.dae).
    /// Pure string building, no Revit API, no WPF.
    /// </summary>
    public static class AQColladaWriter
    {
        private const string Ns = "http://www.collada.org/2005/11/COLLADASchema";

        /// <summary>
        /// Vertex cap per emitted geometry. Split checks it before adding each triangle, so a chunk
        /// can reach this count but never exceed it.
        /// </summary>
        public const int MaxVerticesPerGeometry = 65535;

        /// <summary>Up axis written to the asset block and applied to the
        /// emitted positions and normals.</summary>
        public enum UpAxis
        {
            /// <summary>Internal Z-up / right-handed; axes emitted untouched.</summary>
            ZUp,
            /// <summary>External Y-up; right-handed rotation X+, Z+, Y- applied
            /// to positions and normals.</summary>
            YUp
        }

        /// <summary>
        /// Builds COLLADA 1.4.1 XML for <paramref name="mesh"/>. Groups whose
        /// vertex count exceeds the 16-bit index limit are split into several
        /// geometries (sharing the group's material) so no
        /// geometry ever carries more than 65535 vertices.
        /// </summary>
        public static string ToXml(AQMesh mesh, UpAxis upAxis)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");

            // Groups are copied once into a list, so the effects, materials and chunk GroupIndex
            // values all use the same zero-based positions.
            List<AQMeshGroup> groups = new List<AQMeshGroup>(mesh.Groups);
            List<Chunk> chunks = Split(groups);

            StringBuilder sb = new StringBuilder();
            // The declaration is appended by hand and the writer's own is suppressed through
            // OmitXmlDeclaration. This lets it name utf-8 even though the text goes into a
            // StringBuilder.
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append(System.Environment.NewLine);
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true };
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement("COLLADA", Ns);
                w.WriteAttributeString("version", "1.4.1");

                // The asset block comes first and the scene last. Effects precede the materials
                // that point to them through "#eff-i", and geometries precede the nodes that
                // instance them.
                WriteAsset(w, upAxis);
                WriteEffects(w, groups);
                WriteMaterials(w, groups);
                WriteGeometries(w, chunks, upAxis);
                WriteScene(w, chunks);

                w.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Greedy split: consecutive triangles of a group are packed into
        /// chunks of at most MaxVerticesPerGeometry unique vertices, remapped
        /// to chunk-local indices.
        /// </summary>
        private static List<Chunk> Split(List<AQMeshGroup> groups)
        {
            List<Chunk> result = new List<Chunk>();
            for (int gi = 0; gi < groups.Count; gi++)
            {
                AQMeshGroup g = groups[gi];
                Chunk chunk = new Chunk { GroupIndex = gi };
                // Maps a group vertex index to its index inside the current chunk. It is cleared
                // whenever a new chunk starts, so a shared vertex is copied again into each chunk
                // that uses it.
                Dictionary<int, int> map = new Dictionary<int, int>();
                for (int t = 0; t + 2 < g.Indices.Count; t += 3)
                {
                    // A triangle can add at most three new vertices, so the chunk is closed if
                    // that worst case would pass the cap. At 65533 vertices, 65533 + 3 = 65536 >
                    // 65535 starts a new chunk; at 65532 the triangle still fits. Any trailing one
                    // or two indices that do not form a whole triangle are ignored by the loop
                    // bound.
                    if (chunk.Vertices.Count / 3 + 3 > MaxVerticesPerGeometry)
                    {
                        result.Add(chunk);
                        chunk = new Chunk { GroupIndex = gi };
                        map.Clear();
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        int src = g.Indices[t + k];
                        int local;
                        if (!map.TryGetValue(src, out local))
                        {
                            // New local indices follow insertion order. Group indices [5,7,9,
                            // 7,9,11] become chunk vertices for 5, 7, 9, 11 with indices [0,1,2,
                            // 1,2,3].
                            local = chunk.Vertices.Count / 3;
                            map.Add(src, local);
                            // Vertices are flat x,y,z triples, so vertex n starts at element n*3.
                            chunk.Vertices.Add(g.Vertices[src * 3]);
                            chunk.Vertices.Add(g.Vertices[src * 3 + 1]);
                            chunk.Vertices.Add(g.Vertices[src * 3 + 2]);
                        }
                        chunk.Indices.Add(local);
                    }
                }
                // Keeps the last non-empty chunk. A group with no triangles still gets one empty
                // chunk, so every group appears in the geometry and scene lists.
                if (chunk.Indices.Count > 0 || !HasChunk(result, gi))
                    result.Add(chunk);
            }
            return result;
        }

        /// <summary>
        /// Linear scan of the chunks so far. It is only called after a group's last chunk, to test
        /// whether that group already emitted one.
        /// </summary>
        private static bool HasChunk(List<Chunk> chunks, int groupIndex)
        {
            for (int i = 0; i < chunks.Count; i++)
                if (chunks[i].GroupIndex == groupIndex) return true;
            return false;
        }

        private static void WriteAsset(XmlWriter w, UpAxis upAxis)
        {
            w.WriteStartElement("asset", Ns);
            w.WriteStartElement("contributor", Ns);
            w.WriteElementString("authoring_tool", Ns, "FenbeVel");
            w.WriteEndElement();
            // Both created and modified get the same UTC time, formatted with the invariant
            // culture so the output does not depend on the machine's locale.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            w.WriteElementString("created", Ns, now);
            w.WriteElementString("modified", Ns, now);
            // Schema order: unit then up_axis, after contributor and dates.
            w.WriteStartElement("unit", Ns);
            w.WriteAttributeString("meter", "1.0");
            w.WriteAttributeString("name", "meter");
            w.WriteEndElement();
            // The tag only declares the axis. Orient performs the matching change to the
            // coordinate values.
            w.WriteElementString("up_axis", Ns, upAxis == UpAxis.ZUp ? "Z_UP" : "Y_UP");
            w.WriteEndElement();
        }

        private static void WriteEffects(XmlWriter w, List<AQMeshGroup> groups)
        {
            w.WriteStartElement("library_effects", Ns);
            for (int i = 0; i < groups.Count; i++)
            {
                AQMeshGroup g = groups[i];
                w.WriteStartElement("effect", Ns);
                w.WriteAttributeString("id", "eff-" + i.ToString(CultureInfo.InvariantCulture));
                w.WriteStartElement("profile_COMMON", Ns);
                w.WriteStartElement("technique", Ns);
                w.WriteAttributeString("sid", "common");
                w.WriteStartElement("lambert", Ns);
                w.WriteStartElement("diffuse", Ns);
                w.WriteStartElement("color", Ns);
                // Colour bytes 0–255 are scaled to 0–1. For example, R = 255, G = 128, B = 0 gives
                // "1.0000 0.5020 0.0000 1".
                w.WriteString(string.Format(CultureInfo.InvariantCulture, "{0:F4} {1:F4} {2:F4} 1",
                    g.R / 255.0, g.G / 255.0, g.B / 255.0));
                w.WriteEndElement();
                w.WriteEndElement();
                // Emit <transparent> explicitly so the transparency value has
                // a defined reference colour.
                w.WriteStartElement("transparent", Ns);
                // With A_ONE, the transparency comes from the alpha of this white colour
                // multiplied by the float written next.
                w.WriteAttributeString("opaque", "A_ONE");
                w.WriteElementString("color", Ns, "1 1 1 1");
                w.WriteEndElement();
                w.WriteStartElement("transparency", Ns);
                // The written value is 1 - Transparency. A group Transparency of 0.25 gives
                // "0.7500", and 0 gives "1.0000".
                w.WriteElementString("float", Ns, (1.0 - g.Transparency).ToString("F4", CultureInfo.InvariantCulture));
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        private static void WriteMaterials(XmlWriter w, List<AQMeshGroup> groups)
        {
            w.WriteStartElement("library_materials", Ns);
            for (int i = 0; i < groups.Count; i++)
            {
                w.WriteStartElement("material", Ns);
                w.WriteAttributeString("id", "mat-" + i.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("name", groups[i].Name);
                w.WriteStartElement("instance_effect", Ns);
                w.WriteAttributeString("url", "#eff-" + i.ToString(CultureInfo.InvariantCulture));
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        private static void WriteGeometries(XmlWriter w, List<Chunk> chunks, UpAxis upAxis)
        {
            w.WriteStartElement("library_geometries", Ns);
            for (int i = 0; i < chunks.Count; i++)
            {
                Chunk g = chunks[i];
                // The chunk position i drives the ids geo-i, geo-i-pos, geo-i-nrm, geo-i-vtx and
                // node-i, which the triangles and the scene refer back to.
                string id = "geo-" + i.ToString(CultureInfo.InvariantCulture);
                w.WriteStartElement("geometry", Ns);
                w.WriteAttributeString("id", id);
                w.WriteStartElement("mesh", Ns);
                // Both sources must be written before vertices and triangles so that their "#id"
                // references point to sources inside this mesh.
                WritePositionSource(w, g, id, upAxis);
                WriteNormalSource(w, g, id, upAxis);
                w.WriteStartElement("vertices", Ns);
                w.WriteAttributeString("id", id + "-vtx");
                w.WriteStartElement("input", Ns);
                w.WriteAttributeString("semantic", "POSITION");
                w.WriteAttributeString("source", "#" + id + "-pos");
                w.WriteEndElement();
                w.WriteEndElement();
                WriteTriangles(w, g, id);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        private static void WritePositionSource(XmlWriter w, Chunk g, string id, UpAxis upAxis)
        {
            List<double> v = g.Vertices;
            // Each coordinate is rounded to four decimals, which in the metre unit set in the
            // asset block is a tenth of a millimetre.
            StringBuilder sb = new StringBuilder(v.Count * 10);
            for (int i = 0; i < v.Count; i += 3)
            {
                double ox, oy, oz;
                Orient(v[i], v[i + 1], v[i + 2], upAxis, out ox, out oy, out oz);
                if (i > 0) sb.Append(' ');
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F4} {1:F4} {2:F4}", ox, oy, oz);
            }
            // The float count is the raw list length and the tuple count is that length divided by
            // 3, so the stride-3 accessor reads one XYZ per vertex.
            WriteFloatSource(w, id + "-pos", v.Count, v.Count / 3, sb.ToString(), "X", "Y", "Z");
        }

        private static void WriteNormalSource(XmlWriter w, Chunk g, string id, UpAxis upAxis)
        {
            List<double> v = g.Vertices;
            List<int> idx = g.Indices;
            StringBuilder sb = new StringBuilder(idx.Count * 8);
            for (int t = 0; t < idx.Count; t += 3)
            {
                // Local vertex indices are converted to offsets into the flat coordinate list.
                int a = idx[t] * 3, b = idx[t + 1] * 3, c = idx[t + 2] * 3;
                double ux = v[b] - v[a], uy = v[b + 1] - v[a + 1], uz = v[b + 2] - v[a + 2];
                double vX = v[c] - v[a], vY = v[c + 1] - v[a + 1], vZ = v[c + 2] - v[a + 2];
                // The cross product of edges AB and AC gives the face normal. Its direction
                // follows the winding A→B→C.
                double nx = uy * vZ - uz * vY, ny = uz * vX - ux * vZ, nz = ux * vY - uy * vX;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Degenerate triangles (zero area, collinear points) get the fallback normal
                // (0,0,1) instead of a division by zero. Orient turns it into (0,1,0) for YUp.
                if (len < 1e-12) { nx = 0; ny = 0; nz = 1; }
                else { nx /= len; ny /= len; nz /= len; }
                double ox, oy, oz;
                Orient(nx, ny, nz, upAxis, out ox, out oy, out oz);
                if (t > 0) sb.Append(' ');
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F6} {1:F6} {2:F6}", ox, oy, oz);
            }
            // Each triangle carries one normal, so the array holds 3 floats per triangle.
            int normals = g.TriangleCount * 3;
            WriteFloatSource(w, id + "-nrm", normals, g.TriangleCount, sb.ToString(), "X", "Y", "Z");
        }

        /// <summary>
        /// Writes a float_array and an accessor over it. The accessor stride equals the number of
        /// param names, which is 3 for every caller here.
        /// </summary>
        private static void WriteFloatSource(XmlWriter w, string id, int floatCount, int tupleCount,
            string text, params string[] paramNames)
        {
            w.WriteStartElement("source", Ns);
            w.WriteAttributeString("id", id);
            w.WriteStartElement("float_array", Ns);
            w.WriteAttributeString("id", id + "-array");
            w.WriteAttributeString("count", floatCount.ToString(CultureInfo.InvariantCulture));
            w.WriteString(text);
            w.WriteEndElement();
            w.WriteStartElement("technique_common", Ns);
            w.WriteStartElement("accessor", Ns);
            w.WriteAttributeString("source", "#" + id + "-array");
            w.WriteAttributeString("count", tupleCount.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("stride", paramNames.Length.ToString(CultureInfo.InvariantCulture));
            foreach (string p in paramNames)
            {
                w.WriteStartElement("param", Ns);
                w.WriteAttributeString("name", p);
                w.WriteAttributeString("type", "float");
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void WriteTriangles(XmlWriter w, Chunk g, string id)
        {
            w.WriteStartElement("triangles", Ns);
            w.WriteAttributeString("count", g.TriangleCount.ToString(CultureInfo.InvariantCulture));
            // The symbol uses the group index, not the chunk index, so all chunks of one group
            // bind to the same material in WriteScene.
            w.WriteAttributeString("material", "sym-" + g.GroupIndex.ToString(CultureInfo.InvariantCulture));
            w.WriteStartElement("input", Ns);
            w.WriteAttributeString("semantic", "VERTEX");
            w.WriteAttributeString("source", "#" + id + "-vtx");
            w.WriteAttributeString("offset", "0");
            w.WriteEndElement();
            w.WriteStartElement("input", Ns);
            w.WriteAttributeString("semantic", "NORMAL");
            w.WriteAttributeString("source", "#" + id + "-nrm");
            // The triangle list is interleaved: each corner gives a position index at offset 0 and
            // a normal index at offset 1.
            w.WriteAttributeString("offset", "1");
            w.WriteEndElement();
            StringBuilder sb = new StringBuilder(g.Indices.Count * 8);
            for (int t = 0; t < g.Indices.Count; t += 3)
            {
                // The triangle's ordinal serves as the normal index for all three corners,
                // matching the one-normal-per-triangle order of WriteNormalSource. Triangle 2 with
                // indices 4,5,6 writes "4 2 5 2 6 2".
                int tri = t / 3;
                for (int k = 0; k < 3; k++)
                {
                    // A separator goes before every pair except the very first, so the list has no
                    // leading space.
                    if (t > 0 || k > 0) sb.Append(' ');
                    sb.Append(g.Indices[t + k].ToString(CultureInfo.InvariantCulture));
                    sb.Append(' ');
                    sb.Append(tri.ToString(CultureInfo.InvariantCulture));
                }
            }
            w.WriteElementString("p", Ns, sb.ToString());
            w.WriteEndElement();
        }

        private static void WriteScene(XmlWriter w, List<Chunk> chunks)
        {
            w.WriteStartElement("library_visual_scenes", Ns);
            w.WriteStartElement("visual_scene", Ns);
            w.WriteAttributeString("id", "scene");
            for (int i = 0; i < chunks.Count; i++)
            {
                // The node and geometry ids use the chunk position, while the material ids use the
                // owning group's index.
                string geoId = i.ToString(CultureInfo.InvariantCulture);
                string matId = chunks[i].GroupIndex.ToString(CultureInfo.InvariantCulture);
                w.WriteStartElement("node", Ns);
                w.WriteAttributeString("id", "node-" + geoId);
                w.WriteStartElement("instance_geometry", Ns);
                w.WriteAttributeString("url", "#geo-" + geoId);
                w.WriteStartElement("bind_material", Ns);
                w.WriteStartElement("technique_common", Ns);
                w.WriteStartElement("instance_material", Ns);
                // Must match the "sym-" symbol in WriteTriangles for the same chunk, or the
                // triangles lose their material binding.
                w.WriteAttributeString("symbol", "sym-" + matId);
                w.WriteAttributeString("target", "#mat-" + matId);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("scene", Ns);
            w.WriteStartElement("instance_visual_scene", Ns);
            w.WriteAttributeString("url", "#scene");
            w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>ZUp passes through; YUp applies the right-handed rotation
        /// X+, Z+, Y- (X unchanged, (X,Y,Z) -> (X,Z,-Y)) used for
        /// positions and normals.</summary>
        private static void Orient(double x, double y, double z, UpAxis upAxis, out double ox, out double oy, out double oz)
        {
            if (upAxis == UpAxis.ZUp)
            {
                ox = x; oy = y; oz = z;
            }
            else
            {
                // For YUp, the point (1,2,3) is written as (1,3,-2). The old up direction (0,0,1)
                // becomes (0,1,0).
                ox = x; oy = z; oz = -y;
            }
        }

        /// <summary>
        /// A slice of one group's triangles with its own copy of the vertices it uses. Its indices
        /// point into Vertices as whole vertices, not as float offsets.
        /// </summary>
        private sealed class Chunk
        {
            public int GroupIndex;
            public List<double> Vertices = new List<double>();
            public List<int> Indices = new List<int>();
            /// <summary>
            /// Counts whole triangles only. Split always adds indices three at a time.
            /// </summary>
            public int TriangleCount { get { return Indices.Count / 3; } }
        }
    }
}

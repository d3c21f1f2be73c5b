/*
 * Collects triangle meshes per element into groups, then produces a recentred scene and writes it
 * to or reads it from a versioned binary stream. AddMesh drops out-of-range or degenerate
 * triangles, compacts each mesh's vertex buffer and merges meshes that share an element key. Build
 * takes the centre of the bounding box of every stored vertex as the origin and emits copies
 * shifted to that origin and scaled from feet to inches. AQSketchUpSceneIO.Write and Read use one
 * field order, and both run the same Validate pass, so a scene that reads back meets the same
 * limits as one that was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace FenbeVel;
public sealed class AQSketchUpSceneBuilder
{
    /// <summary>
    /// _groups keeps insertion order for output, while _byKey finds an existing group by ordinal
    /// key so repeated calls for one element append to it.
    /// </summary>
    private readonly List<AQSketchUpGroup> _groups = new List<AQSketchUpGroup>();
    private readonly Dictionary<string, AQSketchUpGroup> _byKey = new Dictionary<string, AQSketchUpGroup>(StringComparer.Ordinal);
    /// <summary>
    /// Counts every triangle handed to AddMesh, kept or not; SourceTriangleCount minus
    /// SkippedTriangleCount is the number kept.
    /// </summary>
    public int SourceTriangleCount { get; private set; }
    public int SkippedTriangleCount { get; private set; }
    public void AddMesh(string elementKey, string name, string category, string linkPath, string materialKey, string materialName, byte r, byte g, byte b, double transparency, double[] worldFeet, int[] indices, bool mirrored)
    {
        if (string.IsNullOrWhiteSpace(elementKey) || string.IsNullOrWhiteSpace(materialKey)) throw new ArgumentException("Element and material identity are required.");
        // A length that is not a multiple of three is rejected before either counter changes.
        if (worldFeet == null || indices == null || worldFeet.Length % 3 != 0 || indices.Length % 3 != 0) throw new ArgumentException("Mesh buffers must contain xyz and triangle triples.");
        var vertices = new List<double>();
        var localIndices = new List<int>();
        // remap turns each source vertex index into its position in the compact vertices list, so
        // a vertex shared by kept triangles is copied once and vertices used only by skipped
        // triangles are never copied. Example: indices 5,9,2 then 9,5,7 become local 0,1,2 then
        // 1,0,3.
        var remap = new Dictionary<int, int>();
        SourceTriangleCount += indices.Length / 3;
        for (int i = 0; i < indices.Length; i += 3)
        {
            int a = indices[i], b0 = indices[i + 1], c = indices[i + 2];
            if (!ValidTriangle(worldFeet, a, b0, c)) { SkippedTriangleCount++; continue; }
            int[] triangle = { a, b0, c };
            foreach (int index in triangle)
            {
                int local;
                if (!remap.TryGetValue(index, out local))
                {
                    // The new local index equals the vertex count before appending, since vertices
                    // grows by exactly three doubles per new vertex.
                    local = vertices.Count / 3; remap.Add(index, local);
                    for (int k = 0; k < 3; k++) vertices.Add(worldFeet[index * 3 + k]);
                }
                localIndices.Add(local);
            }
            // Swapping the last two indices reverses the triangle's winding, e.g. local 0,1,2
            // becomes 0,2,1, so mirrored geometry gets the opposite winding order.
            if (mirrored)
            {
                int last = localIndices.Count - 1;
                (localIndices[last - 1], localIndices[last]) = (localIndices[last], localIndices[last - 1]);
            }
        }
        // A mesh with no kept triangles creates no group or mesh, though its triangles still count
        // toward the counters above.
        if (localIndices.Count == 0) return;
        AQSketchUpGroup group;
        // Name, category and link path come from the first call for a key; later calls with that
        // key keep them and only add meshes.
        if (!_byKey.TryGetValue(elementKey, out group)) { group = new AQSketchUpGroup { Key = elementKey, Name = name, Category = category, LinkPath = linkPath }; _groups.Add(group); _byKey.Add(elementKey, group); }
        // VerticesInches holds the copied feet coordinates at this point; Build later subtracts
        // the origin and multiplies by 12.
        group.Meshes.Add(new AQSketchUpMesh { MaterialKey = materialKey, MaterialName = materialName, R = r, G = g, B = b, Transparency = transparency, VerticesInches = vertices, Indices = localIndices });
    }

    /// <summary>
    /// The cross product of edges AB and AC has length twice the triangle's area, so its squared
    /// length must exceed 1e-24, a length above 1e-12. Example: (0,0,0),(1,0,0),(0,1,0) gives cross
    /// (0,0,1) and areaSquared 1, which passes; collinear points give 0 and fail.
    /// </summary>
    private static bool ValidTriangle(double[] points, int a, int b, int c)
    {
        int count = points.Length / 3;
        if (a < 0 || b < 0 || c < 0 || a >= count || b >= count || c >= count) return false;
        for (int k = 0; k < 3; k++) if (!double.IsFinite(points[a*3+k]) || !double.IsFinite(points[b*3+k]) || !double.IsFinite(points[c*3+k])) return false;
        double ux = points[b*3] - points[a*3], uy = points[b*3+1] - points[a*3+1], uz = points[b*3+2] - points[a*3+2];
        double vx = points[c*3] - points[a*3], vy = points[c*3+1] - points[a*3+1], vz = points[c*3+2] - points[a*3+2];
        double x = uy*vz - uz*vy, y = uz*vx - ux*vz, z = ux*vy - uy*vx;
        double areaSquared = x*x + y*y + z*z;
        // The IsFinite check rejects triangles whose squared terms overflow for very large
        // coordinates.
        return double.IsFinite(areaSquared) && areaSquared > 1e-24;
    }
    /// <summary>
    /// Leaves the builder unchanged and returns new groups and meshes with copied index lists, so
    /// it can be called again after more AddMesh calls.
    /// </summary>
    public AQSketchUpScene Build()
    {
        double[] min = { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        double[] max = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        foreach (var mesh in _groups.SelectMany(g => g.Meshes))
            for (int i = 0; i < mesh.VerticesInches.Count; i++) { int axis = i % 3; double value = mesh.VerticesInches[i]; min[axis] = Math.Min(min[axis], value); max[axis] = Math.Max(max[axis], value); }
        var origin = new double[3];
        // The origin is the bounding-box centre per axis; with no groups it is zero, which keeps
        // the starting infinities out of the result. Example: x spanning 10 to 30 feet gives
        // origin x 20.
        for (int i = 0; i < 3; i++) origin[i] = _groups.Count == 0 ? 0 : min[i] * 0.5 + max[i] * 0.5;
        var scene = new AQSketchUpScene { OriginXFeet = origin[0], OriginYFeet = origin[1], OriginZFeet = origin[2] };
        foreach (var sourceGroup in _groups)
        {
            var group = new AQSketchUpGroup { Key = sourceGroup.Key, Name = sourceGroup.Name, Category = sourceGroup.Category, LinkPath = sourceGroup.LinkPath };
            foreach (var sourceMesh in sourceGroup.Meshes)
            {
                var mesh = new AQSketchUpMesh { MaterialKey = sourceMesh.MaterialKey, MaterialName = sourceMesh.MaterialName, R = sourceMesh.R, G = sourceMesh.G, B = sourceMesh.B, Transparency = sourceMesh.Transparency, Indices = sourceMesh.Indices.ToList() };
                // Continuing the example, x 30 feet becomes (30 - 20) * 12 = 120 inches.
                for(int i=0;i<sourceMesh.VerticesInches.Count;i++) mesh.VerticesInches.Add((sourceMesh.VerticesInches[i] - origin[i % 3]) * 12.0);
                group.Meshes.Add(mesh);
            }
            scene.Groups.Add(group);
        }
        return scene;
    }
}

public static class AQSketchUpSceneIO
{
    /// <summary>
    /// Read rejects any payload whose first two ints differ from these.
    /// </summary>
    private const int Magic = 0x41515343, Version = 1;
    public static void Write(Stream stream, AQSketchUpScene scene)
    {
        if (scene == null) throw new ArgumentNullException(nameof(scene));
        // Validation runs before the writer is created, so an invalid scene writes nothing;
        // leaveOpen true leaves the stream to the caller.
        Validate(scene);
        using (var writer=new BinaryWriter(stream,Encoding.UTF8,true))
        {
            writer.Write(Magic);writer.Write(Version);writer.Write(scene.OriginXFeet);writer.Write(scene.OriginYFeet);writer.Write(scene.OriginZFeet);
            writer.Write(scene.Groups.Count);
            foreach(var g in scene.Groups)
            {
                // BinaryWriter writes strings as a 7-bit encoded byte length followed by UTF-8
                // bytes, the format ReadText parses; null names and paths are written as empty
                // strings and read back as empty, not null.
                writer.Write(g.Key??"");writer.Write(g.Name??"");writer.Write(g.Category??"");writer.Write(g.LinkPath??"");
                writer.Write(g.Meshes.Count);
                foreach(var m in g.Meshes)
                {
                    writer.Write(m.MaterialKey??"");writer.Write(m.MaterialName??"");writer.Write(m.R);writer.Write(m.G);writer.Write(m.B);writer.Write(m.Transparency);
                    writer.Write(m.VerticesInches.Count);foreach(double v in m.VerticesInches) writer.Write(v);
                    writer.Write(m.Indices.Count);foreach(int i in m.Indices) writer.Write(i);
                }
            }
        }
    }
    public static AQSketchUpScene Read(Stream stream)
    {
        using (var reader=new BinaryReader(stream,Encoding.UTF8,true))
        {
            if(reader.ReadInt32()!=Magic||reader.ReadInt32()!=Version) throw new InvalidDataException("Unknown scene payload or version.");
            var scene=new AQSketchUpScene{OriginXFeet=reader.ReadDouble(),OriginYFeet=reader.ReadDouble(),OriginZFeet=reader.ReadDouble()};
            ValidateOrigin(scene);
            // ReadCount rejects a negative or oversized count before its items are read. The caps
            // allow 6,000,000 vertices as 18,000,000 doubles and 2,000,000 triangles as 6,000,000
            // indices.
            int groupCount=ReadCount(reader,100000);
            for(int gi=0;gi<groupCount;gi++)
            {
                var group=new AQSketchUpGroup{Key=ReadText(reader),Name=ReadText(reader),Category=ReadText(reader),LinkPath=ReadText(reader)};
                int meshCount=ReadCount(reader,1000000);
                for(int mi=0;mi<meshCount;mi++)
                {
                    var mesh=new AQSketchUpMesh{MaterialKey=ReadText(reader),MaterialName=ReadText(reader),R=reader.ReadByte(),G=reader.ReadByte(),B=reader.ReadByte(),Transparency=reader.ReadDouble()};
                    int vc=ReadCount(reader,18000000); if(vc%3!=0) throw new InvalidDataException("Invalid xyz buffer length."); for(int i=0;i<vc;i++) mesh.VerticesInches.Add(reader.ReadDouble());
                    int ic=ReadCount(reader,6000000); if(ic%3!=0) throw new InvalidDataException("Invalid triangle buffer length."); for(int i=0;i<ic;i++) mesh.Indices.Add(reader.ReadInt32());
                    group.Meshes.Add(mesh);
                }
                scene.Groups.Add(group);
            }
            // The payload must end right after the last mesh; ReadByte returns -1 only at end of
            // stream.
            if(stream.ReadByte()!=-1) throw new InvalidDataException("Trailing data in scene payload.");
            // Catches what the field reads do not: blank or duplicate group keys, blank material
            // keys, transparency outside 0 to 1, non-finite vertices and indices past the vertex
            // count.
            Validate(scene);
            return scene;
        }
    }
    /// <summary>
    /// The 65536-byte limit matches ValidateText on write; the strict decoder throws on malformed
    /// bytes, rethrown as InvalidDataException, and a short read throws EndOfStreamException.
    /// </summary>
    private static string ReadText(BinaryReader reader){int length=reader.Read7BitEncodedInt(); if(length<0||length>65536) throw new InvalidDataException("Scene text exceeds 64 KiB."); byte[] bytes=reader.ReadBytes(length); if(bytes.Length!=length) throw new EndOfStreamException(); try{return new UTF8Encoding(false,true).GetString(bytes);}catch(DecoderFallbackException ex){throw new InvalidDataException("Scene text is not UTF-8.",ex);}}
    private static int ReadCount(BinaryReader reader, int max){int value=reader.ReadInt32();if(value<0||value>max)throw new InvalidDataException("Invalid scene buffer count.");return value;}
    private static void ValidateOrigin(AQSketchUpScene scene){if(!double.IsFinite(scene.OriginXFeet)||!double.IsFinite(scene.OriginYFeet)||!double.IsFinite(scene.OriginZFeet))throw new InvalidDataException("Scene origin must be finite.");}
    private static void Validate(AQSketchUpScene scene)
    {
        ValidateOrigin(scene);
        if(scene.Groups==null||scene.Groups.Count>100000)throw new InvalidDataException("Invalid scene groups.");
        var keys=new HashSet<string>(StringComparer.Ordinal);
        foreach(var group in scene.Groups)
        {
            if(group==null||string.IsNullOrWhiteSpace(group.Key)||!keys.Add(group.Key)||group.Meshes==null||group.Meshes.Count>1000000)throw new InvalidDataException("Missing or duplicated group identity.");
            foreach(string value in new[]{group.Key,group.Name,group.Category,group.LinkPath})ValidateText(value);
            foreach(var mesh in group.Meshes)
            {
                // The index bound is vertex count over three: a buffer of 9 doubles holds 3
                // vertices, so valid indices are 0 to 2.
                if(mesh==null||string.IsNullOrWhiteSpace(mesh.MaterialKey)||!double.IsFinite(mesh.Transparency)||mesh.Transparency<0||mesh.Transparency>1||mesh.VerticesInches==null||mesh.Indices==null||mesh.VerticesInches.Count>18000000||mesh.Indices.Count>6000000||mesh.VerticesInches.Count%3!=0||mesh.Indices.Count%3!=0||mesh.VerticesInches.Any(v=>!double.IsFinite(v))||mesh.Indices.Any(i=>i<0||i>=mesh.VerticesInches.Count/3))throw new InvalidDataException("Invalid scene geometry or material.");
                ValidateText(mesh.MaterialKey);ValidateText(mesh.MaterialName);
            }
        }
    }
    /// <summary>
    /// Null passes; the limit counts UTF-8 bytes, not characters.
    /// </summary>
    private static void ValidateText(string text){if(text!=null&&Encoding.UTF8.GetByteCount(text)>65536)throw new InvalidDataException("Scene text exceeds 64 KiB.");}
}

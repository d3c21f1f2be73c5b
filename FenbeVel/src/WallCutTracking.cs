/*
 * Stores on a wall, as JSON in extensible storage, the profile before cuts (Baseline) and after
 * the last applied cut (Applied). It also records the wall's length, base offset and user height.
 * Loops are kept in a wall-local frame as ten-number curve records, so they follow the wall when
 * it moves. Capture builds the first record and Save writes it. Validate compares the live profile
 * against Applied, adjusted for height and offset changes, and on a mismatch replaces Baseline
 * with AQWallCutRebase's result. Restore rebuilds Baseline loops in model coordinates, and Clear
 * removes the record.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Linq;
using System.Text.Json;

namespace FenbeVel;

public static class WallCutTracking
{
    /// <summary>
    /// Schema identity shared by lookup and creation, so Read and Clear find what Save wrote.
    /// </summary>
    private static readonly Guid Id = new("5f5dc3f9-ab7a-45ee-b4b1-1d947ef3da73");

    /// <summary>
    /// Each curve record is [kind (1 arc, 0 line), start xyz, end xyz, mid xyz] in Frame
    /// coordinates. Length, BaseOffset and Height are the wall's values when last recorded.
    /// </summary>
    public class State
    {
        public string HostUniqueId { get; set; } = "";
        public double Length { get; set; }
        public double? BaseOffset { get; set; }
        public double? Height { get; set; }
        public List<List<double[]>>? Baseline { get; set; }
        public List<List<double[]>>? Applied { get; set; }
        public List<string> Links { get; set; } = [];
        public List<string> Sources { get; set; } = [];
    }

    /// <summary>
    /// Only Save calls this, so the schema is created only on the first write.
    /// </summary>
    private static Schema Metadata()
    {
        Schema existing = Schema.Lookup(Id);
        if(existing != null) return existing;
        SchemaBuilder builder = new(Id);
        builder.SetSchemaName("FenbeVelWallCutBaselineV1");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("Json", typeof(string));
        return builder.Finish();
    }
    /// <summary>
    /// Returns null when the schema was never created or this wall has no entity.
    /// </summary>
    public static State? Read(Wall wall)
    {
        Schema? schema = Schema.Lookup(Id);
        if(schema == null) return null;
        Entity entity = wall.GetEntity(schema);
        if(!entity.IsValid()) return null;
        return JsonSerializer.Deserialize<State>(entity.Get<string>(schema.GetField("Json")));
    }

    /// <summary>
    /// Origin is the axis start, X runs along the wall, Y is global up and Z is X×Y. Example: a
    /// wall from (0,0,0) to (10,0,0) gives Z (0,-1,0), and the model point (4,0,3) becomes local
    /// (4,3,0), so each record's second coordinate is elevation.
    /// </summary>
    private static Transform Frame(Wall wall)
    {
        Line? axis = (wall.Location as LocationCurve)?.Curve as Line;
        if(axis is null) throw new InvalidOperationException("Chỉ hỗ trợ tường thẳng.");
        Transform t = Transform.Identity;
        t.Origin = axis.GetEndPoint(0);
        t.BasisX = axis.Direction;
        t.BasisY = XYZ.BasisZ;
        t.BasisZ = t.BasisX.CrossProduct(t.BasisY);
        return t;
    }

    /// <summary>
    /// Only lines and arcs are accepted; any other curve throws. The mid point is taken at
    /// normalized parameter 0.5.
    /// </summary>
    private static List<List<double[]>> Encode(Wall wall, List<CurveLoop> loops)
    {
        Transform inv = Frame(wall).Inverse;
        return [.. loops.Select(loop => loop.Select(c =>
        {
            if(c is not Line && c is not Arc) throw new InvalidOperationException("Profile chứa curve không hỗ trợ lưu phục hồi.");
            XYZ a = inv.OfPoint(c.GetEndPoint(0)), b = inv.OfPoint(c.GetEndPoint(1)), m = inv.OfPoint(c.Evaluate(.5, true));
            return new[] { c is Arc ? 1.0 : 0, a.X, a.Y, a.Z, b.X, b.Y, b.Z, m.X, m.Y, m.Z };
        }).ToList())];
    }

    /// <summary>
    /// Baseline and Applied start out identical. A wall without a LocationCurve fails the cast.
    /// </summary>
    public static State Capture(Wall wall, List<CurveLoop> loops)
        => new()
        {
            HostUniqueId = wall.UniqueId,
            Length = ((LocationCurve)wall.Location).Curve.Length,
            BaseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble(),
            Height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(),
            Baseline = Encode(wall, loops),
            Applied = Encode(wall, loops)
        };
    /// <summary>
    /// True only for the same wall, with length within 1e-6, where the adjusted Baseline samples
    /// pair one-to-one with the current samples.
    /// </summary>
    public static bool IsBaseline(Wall wall, State state, List<CurveLoop> current)
    {
        if(state.HostUniqueId != wall.UniqueId || Math.Abs(state.Length - ((LocationCurve)wall.Location).Curve.Length) > 1e-6) return false;
        List<XYZ> a = Samples(Adjusted(wall, state, state.Baseline!)), b = Samples(Encode(wall, current));
        return a.Count == b.Count && SameSamples(a, b);
    }

    /// <summary>
    /// Only the State object is changed here; nothing is stored until Save. An unchanged length
    /// with a matching live profile returns early.
    /// </summary>
    public static void Validate(Wall wall, State state, List<CurveLoop> current)
    {
        if(state.HostUniqueId != wall.UniqueId) throw new InvalidOperationException("Identity tường đã đổi; không tự ghi đè profile.");
        double length = ((LocationCurve)wall.Location).Curve.Length;
        List<List<double[]>> originalApplied = Adjusted(wall, state, state.Applied!), currentGeometry = Encode(wall, current);
        List<XYZ> safe = Samples(originalApplied), live = Samples(currentGeometry);
        bool resized = Math.Abs(state.Length - length) > 1e-6;
        if(!resized && safe.Count == live.Count && SameSamples(safe, live)) return;

        List<List<double[]>> baseline = Adjusted(wall, state, state.Baseline!);
        List<List<double[]>> merged;
        if(resized)
        {
            List<List<List<double[]>>> candidates = [];
            // Tries a shift of 0 and a shift equal to the length change (old 10, new 12 gives 0
            // and 2); attempts that throw InvalidOperationException are dropped.
            foreach(double shifted in (double[])[0, length - state.Length])
            {
                try { candidates.Add(AQWallCutRebase.ResizeAndMerge(baseline, originalApplied, currentGeometry, state.Length, length, shifted)); }
                catch(InvalidOperationException) { }
            }
            // Throws if no attempt succeeds, or if two succeed with different samples, because
            // then the result is ambiguous.
            if(candidates.Count == 0 || (candidates.Count > 1 && (Samples(candidates[0]).Count != Samples(candidates[1]).Count || !SameSamples(Samples(candidates[0]), Samples(candidates[1])))))
                throw new InvalidOperationException("Đầu tường đổi chồng lên cut hoặc không xác định được đầu đã kéo; giữ nguyên tường.");
            merged = candidates[0];
        }
        else merged = AQWallCutRebase.Merge(baseline, originalApplied, currentGeometry);
        // Recording the current parameters makes later Adjusted calls measure changes from this
        // point.
        state.Baseline = merged;
        state.Applied = currentGeometry;
        state.BaseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
        state.Height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
        state.Length = length;
    }

    /// <summary>
    /// A base offset change shifts every elevation, and a height change moves only endpoints at the
    /// top, which is Baseline's maximum elevation. A missing value counts as no change. Example:
    /// offset 0→0.5 and height 10→12 with top 10 moves elevation 10 to 12.5 and elevation 0 to 0.5.
    /// </summary>
    private static List<List<double[]>> Adjusted(Wall wall, State state, List<List<double[]>> source)
    {
        double shift = state.BaseOffset is { } oldBase ? wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble() - oldBase : 0;
        double stretch = state.Height is { } oldHeight ? wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble() - oldHeight : 0;
        double top = state.Baseline!.SelectMany(l => l).SelectMany(c => (double[])[c[2], c[5]]).Max();
        return [.. source.Select(l => l.Select(original =>
        {
            // Clone keeps the stored arrays unchanged.
            double[] c = (double[])original.Clone();
            bool startTop = Math.Abs(c[2] - top) < 1e-6, endTop = Math.Abs(c[5] - top) < 1e-6;
            if(c[0] != 0 && Math.Abs(stretch) > 1e-9 && (startTop || endTop))
                throw new InvalidOperationException("Biên cong tại đỉnh đổi cao độ; cần kiểm tra profile.");
            c[2] += shift + (startTop ? stretch : 0);
            c[5] += shift + (endTop ? stretch : 0);
            // Line midpoints are recomputed from the moved ends, while arc midpoints only take the
            // offset shift, since stretched top arcs were rejected above.
            if(c[0] == 0) { c[7] = (c[1] + c[4]) / 2; c[8] = (c[2] + c[5]) / 2; c[9] = (c[3] + c[6]) / 2; }
            else c[8] += shift;
            return c;
        }).ToList())];
    }
    /// <summary>
    /// Greedy one-to-one matching within 1e-5, removing each partner once it is matched, so
    /// duplicates must match duplicates. Because surplus points in b are ignored, callers compare
    /// counts first; an empty a returns true.
    /// </summary>
    private static bool SameSamples(List<XYZ> a, List<XYZ> b)
    {
        List<XYZ> remaining = new(b);
        foreach(XYZ p in a)
        {
            int index = remaining.FindIndex(q => p.DistanceTo(q) < 1e-5);
            if(index < 0) return false;
            remaining.RemoveAt(index);
        }
        return true;
    }

    /// <summary>
    /// Start, end and mid point of every curve, in loop order.
    /// </summary>
    private static List<XYZ> Samples(List<List<double[]>> loops)
        => [.. loops.SelectMany(l => l).SelectMany(c => new[] { new XYZ(c[1], c[2], c[3]), new XYZ(c[4], c[5], c[6]), new XYZ(c[7], c[8], c[9]) })];
    public static List<CurveLoop> Restore(Wall wall, State state)
    {
        Transform frame = Frame(wall);
        List<CurveLoop> loops = [];
        foreach(List<double[]> loop in Adjusted(wall, state, state.Baseline!))
        {
            CurveLoop item = new();
            foreach(double[] c in loop)
            {
                XYZ a = frame.OfPoint(new(c[1], c[2], c[3])), b = frame.OfPoint(new(c[4], c[5], c[6]));
                // Arcs are rebuilt through their start, their end and the stored mid point.
                item.Append(c[0] != 0 ? Arc.Create(a, b, frame.OfPoint(new(c[7], c[8], c[9]))) : Line.CreateBound(a, b));
            }
            loops.Add(item);
        }
        return loops;
    }

    /// <summary>
    /// Replaces Applied with the given loops, removes duplicate links and overwrites any existing
    /// entity. Like any SetEntity call, this needs an open transaction.
    /// </summary>
    public static void Save(Wall wall, State state, List<CurveLoop> applied, IEnumerable<string> links)
    {
        state.Applied = Encode(wall, applied);
        state.Links = [.. links.Distinct()];
        Schema schema = Metadata();
        Entity entity = new(schema);
        entity.Set(schema.GetField("Json"), JsonSerializer.Serialize(state));
        wall.SetEntity(entity);
    }

    /// <summary>
    /// Does nothing when the schema was never created.
    /// </summary>
    public static void Clear(Wall wall)
    {
        Schema? schema = Schema.Lookup(Id);
        if(schema != null) wall.DeleteEntity(schema);
    }
}

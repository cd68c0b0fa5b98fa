using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RalleRex.MapIO;
using DorviTec.Physics;

namespace DorviTec.Map;

/// Placed static objects from a map: GLB models and their placements in a ZIP stored as one of the map's own entries,
/// split into numbered parts when it is large. Everything is untrusted: the entry is capped, every file name and number is checked,
/// GLBs go through GlbModel's own limits, and none of this may drop the map.
public sealed class MapObjectSet
{
    public const string EntryName = "rallerex.models";
    /// <summary>
    /// Holds only the models kept after loading. Instance model indices point into this list.
    /// </summary>
    public readonly List<ObjectModel> Models = new();
    public readonly List<ObjectInstance> Instances = new();
    public readonly List<string> Problems = new();
    public int Version { get; private set; }
    public long EntryBytes { get; private set; }
    public int EntryParts { get; private set; }
    private Func<Stream>? _source;

    /// <summary>
    /// The lock allows calls from several threads. After 64 messages, later ones are dropped.
    /// </summary>
    private void Bad(string what)
    { lock (Problems) { if (Problems.Count < 64) Problems.Add(what); } }

    /// 0 for the entry itself, 1 and up for its numbered parts, -1 for anything else.
    public static int PartIndex(string? name)
    {
        if (name == EntryName) return 0;
        const string pre = EntryName + ".p";
        // The suffix after ".p" must be one to four digits, so parts run from 1 to 9999. Leading
        // zeros are read as the number: "rallerex.models.p01" is part 1. "p0", "p00" and an empty
        // suffix all give -1.
        if (name == null || name.Length <= pre.Length || name.Length > pre.Length + 4 || !name.StartsWith(pre, StringComparison.Ordinal)) return -1;
        int n = 0;
        for (int i = pre.Length; i < name.Length; i++) {
            char c = name[i];
            if (c < '0' || c > '9') return -1;
            n = n * 10 + (c - '0');
        }
        return n >= 1 ? n : -1;
    }

    public static MapObjectSet? FromWorld(WorldData? w, int mapSize)
    {
        var byPart = new SortedDictionary<int, MapData>();   // sorted so the pieces are put back together in order
        // When two entries share an index, the first one in the map's list is kept and the later
        // ones are ignored.
        if (w?.maps != null) foreach (MapData? d in w.maps) { int i = PartIndex(d?.name); if (i >= 0 && !byPart.ContainsKey(i)) byPart[i] = d!; }
        // Without the base entry the map has no objects and null is returned. Any other failure
        // returns a set that reports it in Problems.
        if (!byPart.ContainsKey(0)) return null;
        var set = new MapObjectSet();
        try {
            // The parts must follow each other from 0: the first gap ends the list.
            var parts = new List<MapData>(); int expect = 0;
            // For example, parts 0, 1 and 3 load only 0 and 1, and part 3 is reported as ignored.
            foreach (var (i, d) in byPart) { if (i != expect) { set.Bad(EntryName + ": part " + expect + " missing, parts from " + i + " ignored"); break; } parts.Add(d); expect++; }
            set.Load(parts, mapSize);
        } catch (Exception e) { set.Bad(EntryName + ": " + e.GetType().Name + ": " + e.Message); }
        // The set is returned even when loading stopped partway, holding whatever was read and the
        // reasons.
        return set;
    }

    private void Load(List<MapData> parts, int mapSize)
    {
        long total = 0; foreach (MapData p in parts) total += p.DataLength;
        EntryBytes = total; EntryParts = parts.Count;
        if (total == 0) { Bad(EntryName + ": empty"); return; }
        // The 32 GiB cap applies to the parts actually used. Parts after a gap count neither here
        // nor in EntryBytes.
        if (total > 34359738368L) { Bad(EntryName + ": " + total + " bytes, over the " + 34359738368L + " byte limit"); return; }
        // Each call opens fresh streams, so every ZipArchive has its own position. Several parts
        // are read back to back in index order, as one stream.
        _source = parts.Count == 1 ? () => parts[0].OpenData() : () => new ConcatStream(parts.Select(p => p.OpenData()).ToList());
        // manifest.json: what it places and where. The GLBs go through GlbModel's limits.
        JsonDocument doc;
        using (ZipArchive z = OpenZip())
        {
            if (z.Entries.Count > 32768) { Bad(EntryName + ": " + z.Entries.Count + " ZIP entries"); return; }
            ZipArchiveEntry? me = z.GetEntry("manifest.json"); if (me == null) { Bad(EntryName + ": no manifest.json"); return; }
            string? why; byte[]? raw = ReadEntry(me, 134217728L, out why);
            if (raw == null) { Bad("manifest.json: " + why); return; }
            // The manifest is read whole and parsed strictly, without comments or trailing commas
            // and at most 64 deep. A parse error throws and ends up in Problems through FromWorld.
            doc = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 64, CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false });
        }
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out var fmt) || fmt.ValueKind != JsonValueKind.String || fmt.GetString() != "rallerex-models") { Bad(EntryName + ": not a rallerex-models manifest"); return; }
            if (!root.TryGetProperty("version", out var ver) || ver.ValueKind != JsonValueKind.Number || !ver.TryGetInt32(out int v) || v < 1) { Bad(EntryName + ": bad version"); return; }
            Version = v;
            var modelsByFile = new Dictionary<string, ObjectModel>(StringComparer.Ordinal);
            var order = new List<(ObjectModel m, string file)>();
            if (root.TryGetProperty("models", out var ms) && ms.ValueKind == JsonValueKind.Array)
            foreach (JsonElement jm in ms.EnumerateArray())
            {
                // The cap counts models that were accepted. Entries that are invalid or have a
                // duplicate id are skipped without counting.
                if (modelsByFile.Count >= 16384) { Bad(EntryName + ": more than 16384 models, the rest ignored"); break; }
                ObjectModel? m = NewModel(jm, out string? file);
                // When an id repeats, the first model with that id wins.
                if (m == null || modelsByFile.ContainsKey(m.Id)) continue;
                modelsByFile[m.Id] = m; order.Add((m, file!));
            }
            var read = new List<(ObjectModel m, Matrix4x4 xf)>();
            if (root.TryGetProperty("instances", out var insts) && insts.ValueKind == JsonValueKind.Array)
            foreach (JsonElement ji in insts.EnumerateArray())
            {
                // Only accepted placements count toward this cap.
                if (read.Count >= 262144) { Bad(EntryName + ": more than " + 262144 + " instances, the rest ignored"); break; }
                if (ReadInstance(ji, modelsByFile, mapSize, out ObjectModel? m, out Matrix4x4 xf)) read.Add((m!, xf));
            }
            var placedModels = new HashSet<ObjectModel>(read.Select(p => p.m));
            // Only placed models are read. GLBs in parallel within the size budgets, each thread with its own ZIP handle.
            var used = order.Where(o => placedModels.Contains(o.m)).ToList();
            var results = new (Parsed? Result, string? Error)[used.Count];
            long share = 0;
            var budget = new bool[used.Count];
            // This sequential pass decides which models fit the size budgets, in manifest order.
            // The outcome is then the same on every run, whatever the thread timing. ze.Length is
            // only the size the ZIP declares, and ReadEntry checks it again against the real data.
            using (ZipArchive z2 = OpenZip())
            for (int i = 0; i < used.Count; i++)   // which models are read: missing, too large and over the total ones stay out
            {
                ZipArchiveEntry? ze = z2.GetEntry(used[i].file);
                if (ze == null) { results[i] = (null, used[i].m.External ? "is in an external model library outside the map (save the map with its models embedded)" : "the file is not in the ZIP"); continue; }
                if (ze.Length > 268435456L) { results[i] = (null, "GLB is " + ze.Length + " bytes (limit " + 268435456L + ")"); continue; }
                if (share + ze.Length > 34359738368L) { results[i] = (null, "over the limit for all models together"); continue; }
                share += ze.Length; budget[i] = true;
            }
            // Each worker opens its ZIP handle lazily on its first budgeted model and reuses it.
            // After an exception the handle is disposed and a new one is opened next time. Each
            // index writes only its own slot in results, so no lock is needed.
            Parallel.For(0, used.Count, () => (ZipArchive?)null, (int i, ParallelLoopState _, ZipArchive? zip) =>
            {
                if (!budget[i]) return zip;
                try
                {
                    if (zip == null) zip = OpenZip();
                    byte[]? buf = ReadEntry(zip.GetEntry(used[i].file)!, 268435456L, out string? why);
                    if (buf == null) { results[i] = (null, why); return zip; }
                    GlbModel? g = GlbModel.Parse(buf, geometryOnly: true, out string? pwhy);
                    // A reason from Parse counts as failure even when a model came back.
                    if (g == null || pwhy != null) { results[i] = (null, pwhy ?? "unreadable"); return zip; }
                    ColMesh? cm = BuildCollision(g, out string? cnote);
                    results[i] = (new Parsed { Min = g.Min, Max = g.Max, Triangles = g.Triangles, Parts = g.Parts.Count, Collision = cm, Note = cnote }, null);
                }
                catch (Exception e) { results[i] = (null, e.Message); try { zip?.Dispose(); } catch { } zip = null; }
                return zip;
            }, zip => zip?.Dispose());
            // Back on one thread: the totals are counted in the manifest's order.
            var kept = new Dictionary<ObjectModel, int>();
            long trisUsed = 0, collTrisUsed = 0;
            for (int i = 0; i < used.Count; i++)
            {
                ObjectModel m = used[i].m;
                Parsed? pi = results[i].Result;
                // A non-null error means failure even when a result is present.
                if (pi == null || results[i].Error != null) { Bad("model " + Show(m.Name) + ": " + (results[i].Error ?? "unreadable") + ", skipped"); continue; }
                if (trisUsed + pi.Triangles > 60000000L) { Bad("model " + Show(m.Name) + ": over the triangle limit for all models, skipped"); continue; }
                trisUsed += pi.Triangles;
                m.Min = pi.Min; m.Max = pi.Max; m.Triangles = pi.Triangles; m.Parts = pi.Parts; m.Collision = pi.Collision;
                if (pi.Note != null) Bad("model " + Show(m.Name) + ": " + pi.Note);
                if (m.Collision != null)
                {
                    // A model over the collision total is still kept for rendering. It is only
                    // made non-solid.
                    if (collTrisUsed + m.Collision.TriCount > 12000000L) { Bad("model " + Show(m.Name) + ": over the collision triangle limit for all models, not solid"); m.Collision = null; }
                    else collTrisUsed += m.Collision.TriCount;
                }
                // kept maps each model to its index in Models, and ObjectInstance.Model stores
                // that index.
                kept[m] = Models.Count; Models.Add(m);
            }
            // The placements after everything: the ones whose model could not be used are skipped, ones over 4 km a side never become entries.
            foreach ((ObjectModel m, Matrix4x4 xf) in read)
            {
                if (!kept.TryGetValue(m, out int idx)) continue;   // model had unusable geometry
                // The real world boxes: the model's box through the placement matrix, so what anything collides with is where it is.
                Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
                // Each bit of c picks Min or Max on one axis: bit 1 for X, bit 2 for Y, bit 4 for
                // Z. For example, c = 5 gives the corner (Max.X, Min.Y, Max.Z).
                for (int c = 0; c < 8; c++)
                {
                    Vector3 q = Vector3.Transform(new Vector3((c & 1) != 0 ? m.Max.X : m.Min.X, (c & 2) != 0 ? m.Max.Y : m.Min.Y, (c & 4) != 0 ? m.Max.Z : m.Min.Z), xf);
                    lo = Vector3.Min(lo, q); hi = Vector3.Max(hi, q);
                }
                Vector3 box = hi - lo;
                // The sum is non-finite when any of the six coordinates is NaN or infinite.
                if (!float.IsFinite(lo.X + lo.Y + lo.Z + hi.X + hi.Y + hi.Z) || MathF.Max(box.X, MathF.Max(box.Y, box.Z)) > 4096) { Bad("instance of " + Show(m.Name) + ": " + box.X.ToString("F0") + " x " + box.Y.ToString("F0") + " x " + box.Z.ToString("F0") + " m is too large, skipped"); continue; }
                Instances.Add(new ObjectInstance { Model = idx, ToWorld = xf, WorldMin = lo, WorldMax = hi });
            }
        }
    }

    private ObjectModel? NewModel(JsonElement jm, out string? file)
    {
        file = null;
        if (jm.ValueKind != JsonValueKind.Object || !jm.TryGetProperty("id", out JsonElement idE) || idE.ValueKind != JsonValueKind.String) { Bad("a model has no id"); return null; }
        string id = idE.GetString() ?? "";
        if (!ValidId(id)) { Bad("model id " + Show(id) + " is not a plain id, skipped"); return null; }
        // When no file is given, the default is "models/<id>.glb". ValidEntry still checks it.
        string f = jm.TryGetProperty("file", out JsonElement fE) && fE.ValueKind == JsonValueKind.String ? fE.GetString()! : "models/" + id + ".glb";
        if (!ValidEntry(f)) { Bad("model " + id + ": file name " + Show(f) + " is not a plain ZIP path, skipped"); return null; }
        string name = jm.TryGetProperty("name", out JsonElement nE) && nE.ValueKind == JsonValueKind.String ? nE.GetString()! : id;
        bool ext = jm.TryGetProperty("external", out JsonElement exE) && exE.ValueKind == JsonValueKind.True;
        file = f;
        return new ObjectModel { Id = id, File = f, Name = Show(name, 96), External = ext };
    }

    /// Ids and file names go into logs and error messages and are matched against entry names: a plain token only.
    public static bool ValidId(string id) { if (string.IsNullOrEmpty(id) || id.Length > 64) return false; foreach (char c in id) if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) return false; return true; }
    public static bool ValidEntry(string f)
    {
        // An entry name must be relative, with no backslash, drive colon or "..". "models/a.glb"
        // passes; "../a.glb" and "/a.glb" fail.
        if (string.IsNullOrEmpty(f) || f.Length > 128 || f[0] == '/' || f.Contains('\\') || f.Contains(':') || f.Contains("..")) return false;
        foreach (char c in f) if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == '/')) return false;
        return true;
    }
    public static string Show(string? s, int max = 48) { if (string.IsNullOrEmpty(s)) return "?"; var b = new StringBuilder(Math.Min(s.Length, max) + 2); foreach (char c in s) { if (b.Length >= max) break; b.Append(c >= ' ' && c <= '~' ? c : '_'); } return b.ToString(); }
    public string Summary => Models.Count + " models (" + Models.Sum(m => m.Triangles) + " triangles), " + Instances.Count + " placed (format " + Version + ", " + (EntryBytes / 1048576.0).ToString("F0") + " MB in " + EntryParts + " entr" + (EntryParts == 1 ? "y" : "ies") + ")";

    /// One placement: a model and either a Godot position and quaternion, or a Unity position with a quaternion or three Euler angles;
    /// the scale is one where none is given. The Godot form wins when both kinds are there.
    private bool ReadInstance(JsonElement ji, Dictionary<string, ObjectModel> models, int mapSize, out ObjectModel? model, out Matrix4x4 xf)
    {
        model = null; xf = default;
        if (ji.ValueKind != JsonValueKind.Object || !ji.TryGetProperty("model", out JsonElement modelE) || modelE.ValueKind != JsonValueKind.String || !models.TryGetValue(modelE.GetString() ?? "", out model)) { Bad("an instance names no known model, skipped"); return false; }
        // The Godot form needs a valid position and a quaternion that is not near zero. Otherwise
        // the Unity fields are tried.
        if (TryFloats(ji, "godotPosition", 3, out var gp) && TryFloats(ji, "godotQuaternion", 4, out var gq) && new Quaternion(gq[0], gq[1], gq[2], gq[3]).Length() > 0.001f)
        {
            // For example, mapSize 4000 allows up to 3024 m from the centre on X and Z, and 8192 m
            // up or down.
            float lim = mapSize * 0.5f + 1024;
            if (MathF.Abs(gp[0]) > lim || MathF.Abs(gp[2]) > lim || MathF.Abs(gp[1]) > 8192) { Bad("instance of " + model.Name + ": outside the map, skipped"); return false; }
            if (!TryFloats(ji, "scale", 3, out var gs)) gs = new float[] { 1, 1, 1 };
            // Each scale axis must have a magnitude between 0.001 and 1024. Negative values pass,
            // which mirrors the model.
            foreach (float s in gs) if (MathF.Abs(s) < 0.001f || MathF.Abs(s) > 1024) { Bad("instance of " + model.Name + ": bad scale, skipped"); return false; }
            // Already in this game's frame: scale, rotation and translation as given.
            Quaternion q = Quaternion.Normalize(new Quaternion(gq[0], gq[1], gq[2], gq[3]));
            // In System.Numerics row vectors are used, so the scale is applied first, then the
            // rotation, then the translation.
            xf = Matrix4x4.CreateScale(gs[0], gs[1], gs[2]) * Matrix4x4.CreateFromQuaternion(q) * Matrix4x4.CreateTranslation(gp[0], gp[1], gp[2]);
            return true;
        }
        if (!TryFloats(ji, "position", 3, out var p)) { Bad("instance of " + model.Name + ": bad position, skipped"); return false; }
        float lim2 = mapSize * 0.5f + 1024;
        if (MathF.Abs(p[0]) > lim2 || MathF.Abs(p[2]) > lim2 || MathF.Abs(p[1]) > 8192) { Bad("instance of " + model.Name + ": outside the map, skipped"); return false; }
        if (!TryFloats(ji, "scale", 3, out var s2)) s2 = new float[] { 1, 1, 1 };
        foreach (float s in s2) if (MathF.Abs(s) < 0.001f || MathF.Abs(s) > 1024) { Bad("instance of " + model.Name + ": bad scale, skipped"); return false; }
        Quaternion rot;
        // A usable quaternion is preferred over Euler angles when both are present.
        if (TryFloats(ji, "rotationQuaternion", 4, out var q4) && new Quaternion(q4[0], q4[1], q4[2], q4[3]).Length() > 0.001f)
        {
            rot = Quaternion.Normalize(new Quaternion(q4[0], q4[1], q4[2], q4[3]));
        }
        else if (TryFloats(ji, "rotation", 3, out var e3) && e3.All(float.IsFinite)) rot = UnityEuler(e3[0], e3[1], e3[2]);
        else { Bad("instance of " + model.Name + ": bad rotation, skipped"); return false; }
        // Unity's left-handed frame to this game's: the rotation with x and y negated, the position with z negated.
        // Row vectors with the translation last: M = S * R * T.
        var godotQ = new Quaternion(-rot.X, -rot.Y, rot.Z, rot.W);
        xf = Matrix4x4.CreateScale(s2[0], s2[1], s2[2]) * Matrix4x4.CreateFromQuaternion(godotQ) * Matrix4x4.CreateTranslation(p[0], p[1], -p[2]);
        return true;
    }

    /// Unity's Quaternion.Euler (yxz, degrees).
    public static Quaternion UnityEuler(float x, float y, float z)
    {
        // Degrees to half-angle radians: x = 90 gives qx = (sin 45°, 0, 0, cos 45°).
        const float d = MathF.PI / 360f;
        var qx = new Quaternion(MathF.Sin(x * d), 0, 0, MathF.Cos(x * d));
        var qy = new Quaternion(0, MathF.Sin(y * d), 0, MathF.Cos(y * d));
        var qz = new Quaternion(0, 0, MathF.Sin(z * d), MathF.Cos(z * d));
        // This product applies z first, then x, then y.
        return qy * qx * qz;
    }
    private static bool TryFloats(JsonElement o, string name, int n, out float[]? v)
    {
        v = null;
        // The array must have exactly n elements.
        if (!o.TryGetProperty(name, out JsonElement a) || a.ValueKind != JsonValueKind.Array || a.GetArrayLength() != n) return false;
        var r = new float[n]; int i = 0;
        // NaN, infinities and non-numbers reject the whole array.
        foreach (JsonElement e in a.EnumerateArray()) { if (e.ValueKind != JsonValueKind.Number || !e.TryGetSingle(out float x) || !float.IsFinite(x)) return false; r[i++] = x; }
        v = r; return true;
    }

    /// A new read handle on the entry, closed when the ZipArchive is.
    public ZipArchive OpenZip()
    {
        // After DropRenderData this throws.
        Stream s = (_source ?? throw new InvalidOperationException("the models data was dropped"))();
        // The archive owns the stream. If the data is not a readable ZIP, the stream is closed
        // here before the exception passes on.
        try { return new ZipArchive(s, ZipArchiveMode.Read, false); } catch { s.Dispose(); throw; }
    }

    /// A ZIP entry read whole, with its size known in advance (the entry could say one thing and decompress to another).
    public static byte[]? ReadEntry(ZipArchiveEntry? e, long limit, out string? why)
    {
        why = null;
        if (e == null) { why = "not in the ZIP"; return null; }
        if (e.Length < 0 || e.Length > limit) { why = e.Length + " bytes, over the limit of " + limit; return null; }
        using Stream s = e.Open();
        var b = new byte[e.Length]; int n = 0;
        // Read may return fewer bytes than asked, so the loop runs until the buffer is full or the
        // stream ends.
        while (n < b.Length) { int r = s.Read(b, n, b.Length - n); if (r <= 0) break; n += r; }
        if (n != b.Length) { why = "truncated"; return null; }
        // Reading one more byte detects data beyond the declared length.
        if (s.ReadByte() != -1) { why = "longer than the ZIP says"; return null; }
        return b;
    }

    /// One model's mesh parsed again for a renderer, unbaked, on a new ZIP handle.
    public GlbModel? LoadRender(ObjectModel m, out string? why) => LoadRender(m, null, out why);

    /// The same, on the given ZIP handle when there is one.
    public GlbModel? LoadRender(ObjectModel m, ZipArchive? reader, out string? why)
    {
        // When the source has been dropped, the reason is "no data".
        why = "no data"; if (_source == null) return null;
        try
        {
            using ZipArchive? z = reader == null ? OpenZip() : null;
            byte[]? buf = ReadEntry((reader ?? z)!.GetEntry(m.File), 268435456L, out why);
            return buf == null ? null : GlbModel.Parse(buf, geometryOnly: false, out why);
        }
        catch (Exception e) { why = e.Message; return null; }
    }

    /// <summary>
    /// After this, LoadRender returns null and OpenZip throws.
    /// </summary>
    public void DropRenderData() { _source = null; }

    /// Adds the placed models to a collision world, unless a baked collider file already holds them.
    public void RegisterCollision(ColliderWorld w, PrefabColliders? col)
    {
        // A bake that added no placements has a count of 0, so the placements are registered live.
        if (col is { MapObjectsBaked: > 0 }) return;   // the baked file has them already
        // One shared mesh per model, each placement an instance of it.
        var idx = new Dictionary<int, int>();
        long area = 0;
        foreach (ObjectInstance o in Instances)
        {
            ObjectModel m = Models[o.Model];
            if (m.Collision == null) continue;
            // The 8 m cells a placement's footprint covers, with a border, capped for all placements together.
            long foot = (long)(MathF.Ceiling((o.WorldMax.X - o.WorldMin.X) / 8) + 2) * (long)(MathF.Ceiling((o.WorldMax.Z - o.WorldMin.Z) / 8) + 2);
            { if (area + foot > 16000000) { Bad("instance of " + m.Name + ": over the collision footprint limit, not solid"); continue; } area += foot; }
            // Each model's mesh is added to the world once, and every placement refers to it by
            // index.
            if (!idx.TryGetValue(o.Model, out int mi)) { mi = w.Meshes.Count; w.Meshes.Add(m.Collision); idx[o.Model] = mi; }
            w.AddMeshInstance(mi, o.ToWorld, ColLayer.World, false);
        }
    }

    /// The same placements added to a collider bake, each model's mesh once, within the same footprint limit.
    public void AddToBake(PrefabColliders col)
    {
        var idx = new Dictionary<int, int>();
        long area = 0;
        int added = 0;
        foreach (ObjectInstance o in Instances)
        {
            ObjectModel m = Models[o.Model];
            if (m.Collision == null) continue;
            long foot = (long)(MathF.Ceiling((o.WorldMax.X - o.WorldMin.X) / 8) + 2) * (long)(MathF.Ceiling((o.WorldMax.Z - o.WorldMin.Z) / 8) + 2);
            // The same order and rule as RegisterCollision are used, so the bake keeps the same
            // placements, silently.
            if (area + foot > 16000000) continue;
            area += foot;
            if (!idx.TryGetValue(o.Model, out int mi)) { mi = col.Meshes.Count; col.Meshes.Add(m.Collision); idx[o.Model] = mi; }
            col.Instances.Add((mi, o.ToWorld)); added++;
        }
        // A count above zero makes RegisterCollision skip live registration.
        col.MapObjectsBaked = added;
    }

    /// The model's triangles as one collision mesh, simplified when over 1.5 million; null when there are none or simplifying
    /// fails, with the reason in note.
    public static ColMesh? BuildCollision(GlbModel g, out string? note)
    {
        note = null;
        // This count is taken from the index arrays, before degenerate triangles are removed.
        long raw = 0; foreach (GlbPart p in g.Parts) raw += p.Indices.Length / 3;
        if (raw == 0) { note = "no triangles"; return null; }
        // Vertices shared across parts, welded by position unless the model is too large for the table.
        var all = new List<Vector3>(); var idx = new List<int>((int)Math.Min(raw * 3, 268435456L)); var dict = raw <= 4000000L ? new Dictionary<Vector3, int>() : null;
        foreach (GlbPart p in g.Parts)
        {
            int baseV = all.Count;
            int[]? remap = dict != null ? new int[p.Positions.Length] : null;
            for (int i = 0; i < p.Positions.Length; i++)
            {
                // Each part's positions go through its node matrix so all parts share the model's
                // space.
                Vector3 w = Vector3.Transform(p.Positions[i], p.Node);
                if (dict != null) { if (!dict.TryGetValue(w, out int s)) { s = all.Count; all.Add(w); dict[w] = s; } remap![i] = s; }
                else all.Add(w);
            }
            // Trailing indices that do not make a full triangle are ignored.
            for (int t = 0; t + 2 < p.Indices.Length; t += 3)
            {
                int a = p.Indices[t], b = p.Indices[t + 1], c = p.Indices[t + 2];
                int ga = remap != null ? remap[a] : baseV + a, gb = remap != null ? remap[b] : baseV + b, gc = remap != null ? remap[c] : baseV + c;
                if (ga == gb || gb == gc || ga == gc) continue;   // degenerate: a zero-area triangle is just an edge for everything
                idx.Add(ga); idx.Add(gb); idx.Add(gc);
            }
        }
        Vector3[] v = all.ToArray();
        int[] ix = idx.ToArray();
        if (ix.Length / 3 > 1500000)
        {
            if (!Simplify(ref v, ref ix, 1500000, g.Max - g.Min)) { note = raw + " triangles cannot be simplified for collision, not solid"; return null; }
            note = raw + " triangles, collision simplified to " + ix.Length / 3;
        }
        // Removing degenerate triangles can leave none.
        if (ix.Length < 3) { note = "no usable triangles"; return null; }
        var cm = new ColMesh { V = v, I = ix }; cm.Build();
        return cm;
    }

    /// Vertex clustering: each vertex moves to the centre of its cell, cells twice as large each pass (ten at most) until the
    /// triangle count is at most maxTris; degenerate triangles dropped.
    public static bool Simplify(ref Vector3[] v, ref int[] idx, int maxTris, Vector3 extent)
    {
        // The first cell is the largest side divided by 512. For a 100 m model that is about 0.195
        // m, and after ten doublings it is about 100 m.
        float cell = MathF.Max(extent.X, MathF.Max(extent.Y, extent.Z)) / 512f;
        // A flat or empty extent falls back to 1 cm cells.
        if (cell <= 1e-5f) cell = 0.01f;
        for (int pass = 0; pass < 10; pass++)
        {
            var key = new Dictionary<long, int>();
            var nv = new List<Vector3>(v.Length / 8);
            var ni = new List<int>(idx.Length / 2);
            var map = new int[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Each axis is masked to 21 bits, and the three are packed into one 63-bit key.
                long gx = (long)MathF.Floor(v[i].X / cell) & 0x1fffff, gy = (long)MathF.Floor(v[i].Y / cell) & 0x1fffff, gz = (long)MathF.Floor(v[i].Z / cell) & 0x1fffff;
                long k = (gx << 42) | (gy << 21) | gz;
                if (!key.TryGetValue(k, out int nvIdx)) { nvIdx = nv.Count; nv.Add(new((MathF.Floor(v[i].X / cell) + 0.5f) * cell, (MathF.Floor(v[i].Y / cell) + 0.5f) * cell, (MathF.Floor(v[i].Z / cell) + 0.5f) * cell)); key[k] = nvIdx; }
                map[i] = nvIdx;
            }
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                int a = map[idx[t]], b = map[idx[t + 1]], c = map[idx[t + 2]];
                if (a == b || b == c || a == c) continue;
                ni.Add(a); ni.Add(b); ni.Add(c);
            }
            // Every pass starts from the original vertices and triangles. v and idx change only on
            // success, so a failed run leaves them as they were.
            if (ni.Count / 3 <= maxTris) { v = nv.ToArray(); idx = ni.ToArray(); return true; }
            cell *= 2;
        }
        return false;
    }

    /// A GLB parsed on a worker thread, handed back to the loading thread as data.
    private sealed class Parsed
    {
        public Vector3 Min, Max; public long Triangles; public int Parts; public ColMesh? Collision; public string? Note;
    }
}

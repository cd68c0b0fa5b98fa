/*
 * Serializes, parses and applies a map's prefab collision data. Save writes a four-byte magic and
 * then a GZip-compressed BinaryWriter stream. FromBytes checks the magic's digit to decide whether
 * to decompress, then reads sections according to the version int in the stream: yaw boxes, meshes
 * and instances from 3, doors, ladders and the map-object count from 5, and see-through lists from
 * 9. Load asks ColCache first, passing the path, bytes and SHA-1 hash, and parses only on a miss;
 * TryLoadFor adds an existence check and a map-hash check. Register pushes everything into a
 * ColliderWorld, and Baker turns raw triangles into axis-aligned boxes through a voxel pass.
 */
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using DorviTec.Map;

namespace DorviTec.Physics;

/// <summary>A map's prefab collision, kept in a sidecar file beside the map (map path + ".col"):
/// yawed boxes, shared meshes with their placements, doors, ladders and see-through markers.
/// Files older than version 3 hold only the axis-aligned boxes of the voxel bake.</summary>
public sealed class PrefabColliders
{
    public const string Extension = ".col";

    /// <summary>
    /// For example "maps/a.map" gives "maps/a.map.col".
    /// </summary>
    public static string SidecarOf(string mapPath) => mapPath + Extension;

    /// <summary>
    /// Compared against the caller's map hash in TryLoadFor; when either side is empty the check is
    /// skipped.
    /// </summary>
    public string MapHash = "";
    /// <summary>
    /// Filled by FromBytes for files below version 3 and by Baker.Build; Register adds each one as
    /// a world box with zero yaw.
    /// </summary>
    public readonly List<(Vector3 Min, Vector3 Max)> Boxes = new();
    /// <summary>Ladder segments: (foot, top, radius).</summary>
    public readonly List<(Vector3 Foot, Vector3 Top, float Radius)> Ladders = new();

    /// <summary>Boxes with a yaw angle around the vertical axis.</summary>
    public readonly List<(Vector3 Min, Vector3 Max, float Yaw)> YawBoxes = new();

    /// <summary>
    /// Shared geometry: Instances refer to these by list position, and Register appends them to the
    /// world's mesh list at an offset.
    /// </summary>
    public readonly List<ColMesh> Meshes = new();
    /// <summary>Mesh placements: index into <see cref="Meshes"/> plus the prefab→world matrix.</summary>
    public readonly List<(int Mesh, Matrix4x4 Xf)> Instances = new();
    /// <summary>Number of map objects baked into the file.</summary>
    public int MapObjectsBaked;
    /// <summary>
    /// Indices into YawBoxes; Register turns them into a set and flags the matching boxes as
    /// see-through.
    /// </summary>
    public readonly List<int> SeeThroughBoxes = new();
    /// <summary>
    /// Indices into Instances, not into Meshes; only files of version 9 and later carry this list
    /// or SeeThroughBoxes.
    /// </summary>
    public readonly List<int> SeeThroughInstances = new();
    /// <summary>
    /// Register hands this same list object to the world rather than a copy.
    /// </summary>
    public readonly List<MapDoor> Doors = new();
    /// <summary>
    /// Lowercase hex SHA-1 of Bytes, set by both Save and FromBytes.
    /// </summary>
    public string Hash = "";
    /// <summary>
    /// The full file contents including the magic, so the hash matches what Load computes from
    /// disk.
    /// </summary>
    public byte[] Bytes = Array.Empty<byte>();

    /// <summary>
    /// Bit values for MapDoor.Flags, meant to be tested with a bitwise AND.
    /// </summary>
    public const byte DoorKeycard = 1, DoorSeeThrough = 2;

    /// <summary>
    /// Save writes this number into the stream and also writes the matching digit in the magic.
    /// </summary>
    public const int CurrentVersion = 9;
    /// <summary>
    /// Taken from the int inside the stream, not from the magic's digit.
    /// </summary>
    public int Version;
    /// <summary>
    /// For example, 10 yaw boxes, 2 meshes of 50 and 30 triangles, 7 placements, 1 door and 3
    /// ladders read "10 boxes, 2 meshes (80 tris) x 7 placements, 1 doors, 3 ladders".
    /// </summary>
    public string Summary => Version < 3
        ? $"{Boxes.Count} boxes (old voxel bake: re-bake for exact collision)"
        : $"{YawBoxes.Count} boxes, {Meshes.Count} meshes ({Meshes.Sum(m => m.TriCount)} tris) x {Instances.Count} placements, {Doors.Count} doors, {Ladders.Count} ladders";

    public bool FromCache { get; set; }

    /// <summary>True when the file starts with the current format's magic.</summary>
    public static bool IsCurrent(string colPath)
    {
        try
        {
            // Any failure to open or read the file counts as not current rather than raising an
            // error.
            using var f = File.OpenRead(colPath);
            Span<byte> magic = stackalloc byte[4];
            // A file shorter than four bytes reads fewer than four bytes and returns false; only
            // the magic is checked, not the version int inside the stream.
            return f.Read(magic) == 4 && magic.SequenceEqual("RRC9"u8);
        }
        catch
        {
            return false;
        }
    }

    public void Save(string path)
    {
        using var msm = new MemoryStream();
        // Keeping the magic outside the compressed stream lets IsCurrent and FromBytes check it
        // without inflating anything.
        msm.Write("RRC9"u8); // the magic stays uncompressed
        // Both wrappers leave msm open, and closing this block flushes the final GZip block; that
        // must happen before ToArray, or the data would be cut short.
        using (var gz = new GZipStream(msm, CompressionLevel.Optimal, true))
        using (var w = new BinaryWriter(gz, Encoding.UTF8, true))
        {
            w.Write(CurrentVersion);
            // BinaryWriter writes strings length-prefixed in UTF-8, which ReadString in FromBytes
            // expects.
            w.Write(MapHash ?? "");
            w.Write(YawBoxes.Count);
            foreach (var (min, max, yaw) in YawBoxes)
            {
                w.Write(min.X); w.Write(min.Y); w.Write(min.Z);
                w.Write(max.X); w.Write(max.Y); w.Write(max.Z);
                w.Write(yaw);
            }
            w.Write(Meshes.Count);
            foreach (var m in Meshes)
            {
                w.Write(m.V.Length);
                foreach (var v in m.V) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
                w.Write(m.I.Length);
                // The index width depends on the vertex count, and FromBytes applies the same test
                // to choose its read. A mesh with 70000 vertices therefore stores four-byte
                // indices.
                if (m.V.Length <= ushort.MaxValue)
                {
                    foreach (var i in m.I) w.Write((ushort)i);
                }
                else
                {
                    foreach (var i in m.I) w.Write(i);
                }
            }
            w.Write(Instances.Count);
            foreach (var (mesh, xf) in Instances)
            {
                w.Write(mesh);
                // Only the first three columns are written; FromBytes rebuilds the fourth column
                // as (0,0,0,1).
                w.Write(xf.M11); w.Write(xf.M12); w.Write(xf.M13);
                w.Write(xf.M21); w.Write(xf.M22); w.Write(xf.M23);
                w.Write(xf.M31); w.Write(xf.M32); w.Write(xf.M33);
                w.Write(xf.M41); w.Write(xf.M42); w.Write(xf.M43);
            }
            w.Write(Doors.Count);
            foreach (var d in Doors)
            {
                // Null names are stored as empty strings so ReadString always finds a value.
                w.Write(d.Name ?? "");
                w.Write(d.Prefab ?? "");
                w.Write(d.OpenTime);
                w.Write(d.Flags);
                var x = d.Xf;
                w.Write(x.M11); w.Write(x.M12); w.Write(x.M13);
                w.Write(x.M21); w.Write(x.M22); w.Write(x.M23);
                w.Write(x.M31); w.Write(x.M32); w.Write(x.M33);
                w.Write(x.M41); w.Write(x.M42); w.Write(x.M43);
                // Each closed or open segment takes seven floats: two endpoints and a radius.
                w.Write(d.Closed.Count);
                foreach (var c in d.Closed) WriteSeg(w, c);
                w.Write(d.Open.Count);
                foreach (var c in d.Open) WriteSeg(w, c);
            }
            w.Write(Ladders.Count);
            foreach (var l in Ladders) WriteSeg(w, l);
            // Written after the ladders, which is where FromBytes reads it, inside a guard for
            // files that end before it.
            w.Write(MapObjectsBaked);
            w.Write(SeeThroughBoxes.Count);
            foreach (var i in SeeThroughBoxes) w.Write(i);
            w.Write(SeeThroughInstances.Count);
            foreach (var i in SeeThroughInstances) w.Write(i);
        }
        Bytes = msm.ToArray();
        Hash = HashOf(Bytes);
        // The freshly saved data is in the current layout, so the object now reports the current
        // version.
        Version = CurrentVersion;
        File.WriteAllBytes(path, Bytes);
    }

    static float Rf(BinaryReader r) => r.ReadSingle();

    public static PrefabColliders FromBytes(byte[] data)
    {
        // The hash covers the whole input, magic included, and is computed before the input is
        // validated.
        var hash = HashOf(data);
        // Digits '1' through '9' are accepted as the magic's last byte; anything else, or fewer
        // than four bytes, is rejected.
        if (data.Length < 4 || data[0] != 'R' || data[1] != 'R' || data[2] != 'C' || data[3] is not (>= (byte)'1' and <= (byte)'9'))
            throw new InvalidDataException("not a DorviTec collision file");
        Stream s = new MemoryStream(data, 4, data.Length - 4);
        // Digit '1' marks an uncompressed body; every other digit means the body is
        // GZip-compressed.
        if (data[3] != (byte)'1')
            s = new GZipStream(s, CompressionMode.Decompress);
        using var r = new BinaryReader(s);
        // Object initializer assignments run in written order, so the version int is read before
        // the map-hash string, matching Save.
        var pc = new PrefabColliders { Bytes = data, Hash = hash, Version = r.ReadInt32(), MapHash = r.ReadString() };
        if (pc.Version >= 3)
        {
            int yawBoxes = r.ReadInt32();
            for (int i = 0; i < yawBoxes; i++)
                pc.YawBoxes.Add((new Vector3(Rf(r), Rf(r), Rf(r)),
                    new Vector3(Rf(r), Rf(r), Rf(r)), Rf(r)));

            int meshes = r.ReadInt32();
            for (int i = 0; i < meshes; i++)
            {
                var m = new ColMesh();
                int n = r.ReadInt32();
                m.V = new Vector3[n];
                for (int v = 0; v < n; v++) m.V[v] = new Vector3(Rf(r), Rf(r), Rf(r));
                int ic = r.ReadInt32();
                m.I = new int[ic];
                // Same width rule as Save: 65535 or fewer vertices means two-byte indices.
                if (n <= ushort.MaxValue)
                {
                    for (int t = 0; t < ic; t++) m.I[t] = r.ReadUInt16();
                }
                else
                {
                    for (int t = 0; t < ic; t++) m.I[t] = r.ReadInt32();
                }
                pc.Meshes.Add(m);
            }
            // Acceleration grids are built in parallel across meshes.
            Parallel.ForEach(pc.Meshes, m => m.Build());
            int insts = r.ReadInt32();
            for (int i = 0; i < insts; i++)
            {
                int mi = r.ReadInt32();
                // Matrix4x4 takes its entries row by row, so the three stored values of each row
                // get a zero fourth entry and the translation row gets a 1.
                var xf = new Matrix4x4(Rf(r), Rf(r), Rf(r), 0, Rf(r), Rf(r), Rf(r), 0,
                    Rf(r), Rf(r), Rf(r), 0, Rf(r), Rf(r), Rf(r), 1);
                // A placement whose mesh index falls outside the mesh list is dropped.
                if (mi >= 0 && mi < pc.Meshes.Count) pc.Instances.Add((mi, xf));
            }
            // DOORS (v5): per door the shapes while closed (Closed) and while open (Open).
            if (pc.Version >= 5)
            {
                int doors = r.ReadInt32();
                for (int i = 0; i < doors; i++)
                {
                    // The initializer reads name, prefab, open time and flags in the order Save
                    // writes them.
                    var d = new MapDoor { Name = r.ReadString(), Prefab = r.ReadString(), OpenTime = Rf(r), Flags = r.ReadByte() };
                    d.Xf = new Matrix4x4(Rf(r), Rf(r), Rf(r), 0, Rf(r), Rf(r), Rf(r), 0,
                        Rf(r), Rf(r), Rf(r), 0, Rf(r), Rf(r), Rf(r), 1);
                    int c = r.ReadInt32();
                    for (int j = 0; j < c; j++) d.Closed.Add(Seg(r));
                    int o = r.ReadInt32();
                    for (int j = 0; j < o; j++) d.Open.Add(Seg(r));
                    pc.Doors.Add(d);
                }
                int lad = r.ReadInt32();
                for (int i = 0; i < lad; i++) pc.Ladders.Add(Seg(r));
                // `MapObjectsBaked` was added in the middle of v5 without a version bump, so an
                // old v5 file simply ends here — treat the missing int as "baked nothing".
                try { pc.MapObjectsBaked = r.ReadInt32(); }
                catch (EndOfStreamException) { pc.MapObjectsBaked = 0; }
                if (pc.Version >= 9)
                {
                    // Reused count variable: first the see-through box count, then the see-through
                    // instance count.
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++) pc.SeeThroughBoxes.Add(r.ReadInt32());
                    n = r.ReadInt32();
                    for (int i = 0; i < n; i++) pc.SeeThroughInstances.Add(r.ReadInt32());
                }
            }
        }
        else
        {
            // Layout of files before version 3: a count, then six floats per box with no yaw.
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
                pc.Boxes.Add((new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                              new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())));
        }
        return pc;
    }

    public static PrefabColliders Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var hash = HashOf(bytes);
        // A non-null cache result is returned as it is; otherwise the parsed object is stored
        // under this path.
        var cached = ColCache.TryLoad(path, bytes, hash);
        if (cached != null) return cached;
        var pc = FromBytes(bytes);
        ColCache.Store(path, pc);
        return pc;
    }

    /// <summary>Loads the sidecar of a map, or returns null with the reason in <paramref name="why"/>.</summary>
    public static PrefabColliders TryLoadFor(string mapPath, string mapHash, out string why)
    {
        why = null;
        var path = SidecarOf(mapPath);
        // A missing sidecar is reported through why rather than as an exception.
        if (!File.Exists(path))
        {
            why = "no " + Path.GetFileName(path) + " (bake it in the editor: Tools > Simulations > Export DorviTec Collision)";
            return null;
        }
        try
        {
            var pc = Load(path);
            // Rejected only when both hashes are non-empty and differ.
            if (!string.IsNullOrEmpty(pc.MapHash) && !string.IsNullOrEmpty(mapHash) && pc.MapHash != mapHash)
            {
                why = Path.GetFileName(path) + " was baked from a different version of the map";
                return null;
            }
            return pc;
        }
        catch (Exception e)
        {
            // Parse errors, such as the InvalidDataException for a bad magic, end up as the reason
            // text.
            why = e.Message;
            return null;
        }
    }

    public void Register(ColliderWorld w)
    {
        foreach (var (min, max) in Boxes)
            w.Add(Box.Make(min, max, 0f, 0u, ColLayer.World));
        // Sets are built only when the lists are non-empty; a null set makes every lookup below
        // fall back to false.
        var seeBoxes = SeeThroughBoxes.Count > 0 ? new HashSet<int>(SeeThroughBoxes) : null;
        var seeInstances = SeeThroughInstances.Count > 0 ? new HashSet<int>(SeeThroughInstances) : null;
        for (int i = 0; i < YawBoxes.Count; i++)
        {
            var (min, max, yaw) = YawBoxes[i];
            var box = Box.Make(min, max, yaw, 0u, ColLayer.World);
            box.SeeThrough = seeBoxes?.Contains(i) ?? false;
            w.Add(box);
        }
        // The world may already hold meshes, so local indices are offset. With 4 meshes already
        // present, local mesh 2 becomes world mesh 6.
        int meshBase = w.Meshes.Count;
        w.Meshes.AddRange(Meshes);
        var blockers = MonumentBlockers.Find(w.Map);
        for (int i = 0; i < Instances.Count; i++)
        {
            var (mesh, xf) = Instances[i];
            bool isBlocker = false;
            foreach (var spot in blockers)
            {
                // A placement counts as a blocker when its translation is within 0.1 units of a
                // blocker spot, because the squared distance is under 0.01. It then goes to
                // AddBlocker with the mesh itself and is not added as an ordinary instance.
                if (Vector3.DistanceSquared(spot.Pos, xf.Translation) < 0.01f)
                {
                    w.AddBlocker(spot.Pos, spot.Yaw, Meshes[mesh], xf);
                    isBlocker = true;
                    break;
                }
            }
            if (!isBlocker)
                w.AddMeshInstance(meshBase + mesh, xf, ColLayer.Prefab, seeInstances?.Contains(i) ?? false);
        }
        w.MapDoors = Doors;
        foreach (var (foot, top, radius) in Ladders)
            w.AddLadder(foot, top, radius);
    }

    public static string HashOf(byte[] b) =>
        b.Length == 0 ? "" : Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// Shared by door segments and ladders; Seg reads back the same seven floats.
    /// </summary>
    internal static void WriteSeg(BinaryWriter w, (Vector3 A, Vector3 B, float R) s)
    {
        w.Write(s.A.X); w.Write(s.A.Y); w.Write(s.A.Z);
        w.Write(s.B.X); w.Write(s.B.Y); w.Write(s.B.Z);
        w.Write(s.R);
    }

    static (Vector3 A, Vector3 B, float R) Seg(BinaryReader r) =>
        (new Vector3(Rf(r), Rf(r), Rf(r)), new Vector3(Rf(r), Rf(r), Rf(r)), Rf(r));

    /// <summary>A map's door: its placement and the shapes while closed and while open.</summary>
    public sealed class MapDoor
    {
        public string Name = "";
        public string Prefab = "";
        /// <summary>Door placement transform.</summary>
        public Matrix4x4 Xf = Matrix4x4.Identity;
        public float OpenTime = 1f;
        /// <summary>Bit flags: <see cref="DoorKeycard"/>, <see cref="DoorSeeThrough"/>.</summary>
        public byte Flags;
        public readonly List<(Vector3 A, Vector3 B, float R)> Closed = new();
        /// <summary>
        /// Door shapes as capsule-like segments (A, B, radius), one list for the closed state and
        /// one for the open state.
        /// </summary>
        public readonly List<(Vector3 A, Vector3 B, float R)> Open = new();
        /// <summary>Door centre: the mean of the closed shapes' first points, else 1 m above the placement.</summary>
        public Vector3 Center => Closed.Count > 0
            ? Closed.Aggregate(Vector3.Zero, (a, b) => a + b.A) / Closed.Count
            : Xf.Translation + new Vector3(0, 1, 0);
    }

    /// <summary>Voxel bake: triangles are clipped to square x/z cells, each cell keeps its merged
    /// height bands, and runs of matching bands are merged into boxes (centre, half size).</summary>
    public sealed class Baker
    {
        /// <summary>
        /// Called with a cell's centre x and z and returns the ground height there; when null, no
        /// band is trimmed against the ground.
        /// </summary>
        public Func<float, float, float> GroundAt;
        /// <summary>
        /// Width of a square x/z cell in world units.
        /// </summary>
        public float Cell = 1.5f;
        /// <summary>
        /// Vertical distance within which bands in one cell are merged.
        /// </summary>
        public float Gap = 0.3f;
        /// <summary>
        /// Raw height bands per cell, collected from every AddTriangles call; it is only written
        /// while holding _lock.
        /// </summary>
        readonly Dictionary<(int, int), List<(float Lo, float Hi)>> _cells = new();
        readonly object _lock = new();

        /// <summary>Adds triangles given as nine floats each; safe to call from several threads.</summary>
        public void AddTriangles(float[] xyz)
        {
            // Results are gathered locally first, so the lock is taken once per call instead of
            // once per cell.
            var local = new Dictionary<(int, int), List<(float Lo, float Hi)>>();
            Span<Vector3> poly = stackalloc Vector3[16];
            Span<Vector3> tmp = stackalloc Vector3[16];
            // Only whole groups of nine are used; an array of 20 floats yields two triangles and
            // ignores the last 2.
            for (int t = 0; t + 8 < xyz.Length; t += 9)
            {
                var a = new Vector3(xyz[t], xyz[t + 1], xyz[t + 2]);
                var b = new Vector3(xyz[t + 3], xyz[t + 4], xyz[t + 5]);
                var c = new Vector3(xyz[t + 6], xyz[t + 7], xyz[t + 8]);
                // The sum becomes non-finite whenever any coordinate is NaN or infinite, so one
                // test skips such triangles.
                if (!float.IsFinite(a.X + b.X + c.X + a.Y + b.Y + c.Y + a.Z + b.Z + c.Z)) continue;
                // Floor keeps negative coordinates in the right cell: x = -0.1 with Cell 1.5 maps
                // to cell -1, not 0.
                int x0 = (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X)) / Cell);
                int x1 = (int)MathF.Floor(MathF.Max(a.X, MathF.Max(b.X, c.X)) / Cell);
                int z0 = (int)MathF.Floor(MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) / Cell);
                int z1 = (int)MathF.Floor(MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) / Cell);
                // Triangles whose bounding rectangle spans more than 400,000 cells are skipped;
                // the long cast avoids int overflow in that product.
                if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > 400_000) continue;
                for (int x = x0; x <= x1; x++)
                {
                    for (int z = z0; z <= z1; z++)
                    {
                        int n = Clip(a, b, c, x * Cell, (x + 1) * Cell, z * Cell, (z + 1) * Cell, poly, tmp);
                        // Fewer than three vertices means the triangle only touches this cell and
                        // contributes no band.
                        if (n < 3) continue;
                        float lo = float.MaxValue, hi = float.MinValue;
                        for (int i = 0; i < n; i++)
                        {
                            lo = MathF.Min(lo, poly[i].Y);
                            hi = MathF.Max(hi, poly[i].Y);
                        }
                        if (!local.TryGetValue((x, z), out var list))
                            local[(x, z)] = list = new List<(float Lo, float Hi)>(2);
                        list.Add((lo, hi));
                    }
                }
            }
            lock (_lock)
            {
                foreach (var (key, bands) in local)
                {
                    if (!_cells.TryGetValue(key, out var list))
                        _cells[key] = list = new List<(float Lo, float Hi)>(bands.Count);
                    list.AddRange(bands);
                }
            }
        }

        /// <summary>Clips a triangle to the cell rectangle; returns the vertex count left in <paramref name="poly"/>.</summary>
        static int Clip(Vector3 a, Vector3 b, Vector3 c, float xmin, float xmax, float zmin, float zmax, Span<Vector3> poly, Span<Vector3> tmp)
        {
            // Sutherland–Hodgman clipping against four half-planes in turn: x >= xmin, x <= xmax,
            // z >= zmin, z <= zmax.
            poly[0] = a; poly[1] = b; poly[2] = c;
            int n = 3;
            for (int edge = 0; edge < 4 && n > 0; edge++)
            {
                int m = 0;
                for (int i = 0; i < n; i++)
                {
                    var p = poly[i];
                    var q = poly[(i + 1) % n];
                    float dp = Dist(p, edge, xmin, xmax, zmin, zmax);
                    float dq = Dist(q, edge, xmin, xmax, zmin, zmax);
                    // Inside points are kept; the cap of 15 keeps writes within the 16-slot
                    // buffers.
                    if (dp >= 0f && m < 15) tmp[m++] = p;
                    // Where an edge crosses the boundary, the crossing point is added. With dp = 1
                    // and dq = -3 it lies at t = 0.25 from p.
                    if ((dp >= 0f) != (dq >= 0f) && m < 15) tmp[m++] = Vector3.Lerp(p, q, dp / (dp - dq));
                }
                n = m;
                // The clipped polygon becomes the input for the next edge; the loop stops early
                // once nothing is left.
                tmp[..n].CopyTo(poly);
            }
            return n;
        }

        /// <summary>
        /// Signed distance inside the given half-plane: positive or zero means kept.
        /// </summary>
        static float Dist(Vector3 p, int edge, float xmin, float xmax, float zmin, float zmax) => edge switch
        {
            0 => p.X - xmin,
            1 => xmax - p.X,
            2 => p.Z - zmin,
            _ => zmax - p.Z,
        };

        public PrefabColliders Build(string mapHash)
        {
            var pc = new PrefabColliders { MapHash = mapHash };
            var solid = new Dictionary<(int, int), List<(float Lo, float Hi)>>();
            foreach (var (key, bands) in _cells)
            {
                // Sorting by bottom lets overlaps be merged in one pass. With Gap 0.3, (0,1) and
                // (1.2,2) become (0,2).
                bands.Sort((p, q) => p.Lo.CompareTo(q.Lo));
                var merged = new List<(float Lo, float Hi)>();
                foreach (var band in bands)
                {
                    if (merged.Count > 0 && band.Lo <= merged[^1].Hi + Gap)
                        merged[^1] = (merged[^1].Lo, MathF.Max(merged[^1].Hi, band.Hi));
                    else
                        merged.Add(band);
                }
                // The ground is sampled at the cell centre; without GroundAt it is float.MinValue,
                // so nothing is dropped and no bottom is clamped.
                float ground = GroundAt?.Invoke((key.Item1 + 0.5f) * Cell, (key.Item2 + 0.5f) * Cell) ?? float.MinValue;
                var kept = new List<(float Lo, float Hi)>();
                foreach (var band in merged)
                {
                    // Bands whose top is less than 0.15 above the ground are treated as ground and
                    // dropped.
                    if (band.Hi < ground + 0.15f) continue;
                    float lo = MathF.Max(band.Lo, ground - 1f);
                    // The bottom is floored and the top ceiled to 0.1, with a thickness of at
                    // least 0.2. For example, lo 2.34 and hi 2.40 become (2.3, 2.6).
                    kept.Add((MathF.Floor(lo * 10f) / 10f, MathF.Ceiling(MathF.Max(band.Hi, lo + 0.2f) * 10f) / 10f));
                }
                if (kept.Count > 0) solid[key] = kept;
            }

            // Runs along x of cells holding the same band, at most 32 cells long.
            var runs = new List<(int X, int Len, int Z, float Lo, float Hi)>();
            // Marks (cell, band index) pairs already taken by an earlier run, so no band ends up
            // in two boxes.
            var used = new HashSet<((int, int), int)>();
            // Cells are visited row by row, left to right, so each run starts at its leftmost free
            // band and grows only toward larger x.
            foreach (var cell in solid.Keys.OrderBy(k => k.Item2).ThenBy(k => k.Item1))
            {
                var bands = solid[cell];
                for (int i = 0; i < bands.Count; i++)
                {
                    if (used.Contains((cell, i))) continue;
                    var band = bands[i];
                    int len = 1;
                    do
                    {
                        var next = (cell.Item1 + len, cell.Item2);
                        if (!solid.TryGetValue(next, out var nextBands)) break;
                        // Bands in neighbouring cells match when both the bottom and the top agree
                        // within 0.05.
                        int j = nextBands.FindIndex(x => MathF.Abs(x.Lo - band.Lo) < 0.05f && MathF.Abs(x.Hi - band.Hi) < 0.05f);
                        if (j < 0 || used.Contains((next, j))) break;
                        used.Add((next, j));
                        len++;
                    } while (len < 32);
                    runs.Add((cell.Item1, len, cell.Item2, band.Lo, band.Hi));
                }
            }

            // Equal runs on consecutive z rows become one box, at most 32 rows deep.
            foreach (var group in runs.GroupBy(r => (r.X, r.Len, (int)MathF.Round(r.Lo * 10f), (int)MathF.Round(r.Hi * 10f))))
            {
                var zs = group.Select(r => r.Z).OrderBy(z => z).ToList();
                var first = group.First();
                int start = 0;
                while (start < zs.Count)
                {
                    int end = start;
                    while (end + 1 < zs.Count && zs[end + 1] == zs[end] + 1 && end - start < 31) end++;
                    // For example, X = 2, Len = 3 and Cell 1.5 give x from 3 to 7.5, so a centre
                    // of 5.25 and a half size of 2.25.
                    float x0 = first.X * Cell, x1 = (first.X + first.Len) * Cell;
                    float z0 = zs[start] * Cell, z1 = (zs[end] + 1) * Cell;
                    // The first run's heights stand for the whole group, since the grouping key
                    // already makes them equal to within rounding.
                    pc.Boxes.Add((new Vector3((x0 + x1) / 2f, (first.Lo + first.Hi) / 2f, (z0 + z1) / 2f),
                                  new Vector3((x1 - x0) / 2f, (first.Hi - first.Lo) / 2f, (z1 - z0) / 2f)));
                    start = end + 1;
                }
            }
            return pc;
        }
    }
}

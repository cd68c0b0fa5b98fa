using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DorviTec.Physics;

/// <summary>
/// On-disk cache for the parsed collision types, kept next to the .col file (or in a machine-local
/// folder). Cache is keyed on the .col content hash + this code's format version, rejected (misses)
/// on any mismatch, and written to a temp file that is moved into place.
/// </summary>
public static class ColCache
{
    private const string Magic = "RRCC";
    private const int CacheVersion = 3;
    /// <summary>
    /// Must equal FieldList() exactly: the PrefabColliders fields, then "|", then the MapDoor
    /// fields, each ordinal-sorted. Any field added to either type turns the cache off until it is
    /// listed here.
    /// </summary>
    private const string KnownFields =
        "Boxes,Bytes,Doors,Hash,Instances,Ladders,MapHash,MapObjectsBaked,Meshes,SeeThroughBoxes,SeeThroughInstances,Version,YawBoxes|Closed,Flags,Name,Open,OpenTime,Prefab,Xf";
    /// <summary>The cache is only used while the collision types still have exactly the fields it knows.</summary>
    private static readonly Lazy<bool> Usable = new(() => FieldList() == KnownFields);
    /// <summary>Public instance fields of the cached types (consts excluded), ordinal-sorted so the
    /// declaration order can't change the result.</summary>
    private static string FieldList()
    {
        string Names(Type t) => string.Join(",",
            t.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !f.IsLiteral).Select(f => f.Name)
             .OrderBy(n => n, StringComparer.Ordinal));
        // One cache entry holds the prefab lists AND the map's doors — fold both types in, or a field
        // added to the door struct would load stale doors from an old cache without anything noticing.
        return Names(typeof(PrefabColliders)) + "|" + Names(typeof(PrefabColliders.MapDoor));
    }
    // Binds the key to: this code version, the container version, the mesh tree layout (node struct
    // size + leaf size), the byte order (the whole format is an unguarded memcpy), and the runtime.
    private static string Key(string colHash) =>
        $"{colHash}|v{CacheVersion}|col9|{ColMesh.TreeLayout}|{(BitConverter.IsLittleEndian ? "le" : "be")}|net{Environment.Version}";
    /// <summary>Next to the .col when that folder is writable; else a machine-local folder.</summary>
    public static string PathFor(string colPath, string colHash)
    {
        string nextDoor = colPath + ".cache";
        if (CanWrite(Path.GetDirectoryName(Path.GetFullPath(colPath))))
            return nextDoor;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorviTec", "colcache");
        // The hash prefix keeps different contents of same-named .col files in separate entries
        // instead of overwriting one another. Hashes shorter than 12 characters are used whole.
        return Path.Combine(dir, Path.GetFileName(colPath) + "." + (colHash.Length >= 12 ? colHash[..12] : colHash)
            + ".cache");
    }
    /// <summary>
    /// One probe per directory for the life of the process. A folder that becomes writable later is
    /// not noticed.
    /// </summary>
    private static readonly Dictionary<string, bool> _writable = new();
    private static bool CanWrite(string? dir)
    {
        lock (_writable)
        {
            // A null directory is keyed as "". Path.Combine then throws on it, so it is recorded
            // as not writable.
            if (_writable.TryGetValue(dir ?? "", out bool y)) return y;
            try
            {
                // PID-suffixed so processes sharing this folder don't race on one probe name.
                string probe = Path.Combine(dir!, $".rrwrite{Environment.ProcessId}");
                File.WriteAllBytes(probe, Array.Empty<byte>());
                File.Delete(probe);
                y = true;
            }
            catch { y = false; }
            return _writable[dir ?? ""] = y;
        }
    }
    /// <summary>Drops the cache next to `colPath`, so a replaced collision file can't be answered
    /// from the old file's entry.</summary>
    public static void Delete(string colPath)
    {
        // Only the entry next to the .col is removed. A machine-local entry is left to the key
        // check.
        try { if (File.Exists(colPath + ".cache")) File.Delete(colPath + ".cache"); }
        catch { /* locked/raced: a stale entry just won't key-match next time */ }
    }

    public static string LastNote = ""; // what the last TryLoad saw — says whether the cache missed,
                                        // was stale, or wasn't there
    public static PrefabColliders? TryLoad(string colPath, byte[] data, string hash)
    {
        if (!Usable.Value) { LastNote = "cache off (the collision format has fields it doesn't know)"; return null; }
        string path = PathFor(colPath, hash);
        if (!File.Exists(path)) { LastNote = "no cache yet"; return null; }
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            using var r = new BinaryReader(fs);
            // Any difference in the key (content hash, versions, tree layout, byte order, runtime)
            // counts as stale, not as an error.
            if (new string(r.ReadChars(4)) != Magic || r.ReadString() != Key(hash))
            { LastNote = "stale cache"; return null; }
            // Bytes and Hash come from the caller. The key match has already tied this file to
            // content with that hash.
            var p = new PrefabColliders { Bytes = data, Hash = hash, FromCache = true };
            p.Version = r.ReadInt32(); p.MapHash = r.ReadString();
            // Sections are untagged, so they must be read in exactly the order Store writes them.
            p.Boxes.AddRange(ReadArr<(Vector3, Vector3)>(r));
            p.YawBoxes.AddRange(ReadArr<(Vector3, Vector3, float)>(r));
            // Sequentially: each mesh comes back with its built tree, so no rebuild is needed here.
            int nm = r.ReadInt32(); p.Meshes.Capacity = nm;
            for (int i = 0; i < nm; i++) p.Meshes.Add(ColMesh.ReadBuilt(r));
            p.Instances.AddRange(ReadArr<(int, Matrix4x4)>(r));
            int nd = r.ReadInt32();
            for (int i = 0; i < nd; i++)
            {
                var d = new PrefabColliders.MapDoor { Name = r.ReadString(), Prefab = r.ReadString(),
                                                      OpenTime = r.ReadSingle(), Flags = r.ReadByte() };
                d.Xf = ReadArr<Matrix4x4>(r)[0];
                d.Closed.AddRange(ReadArr<(Vector3, Vector3, float)>(r));
                d.Open.AddRange(ReadArr<(Vector3, Vector3, float)>(r));
                p.Doors.Add(d);
            }
            p.Ladders.AddRange(ReadArr<(Vector3, Vector3, float)>(r));
            p.MapObjectsBaked = r.ReadInt32();
            p.SeeThroughBoxes.AddRange(ReadArr<int>(r));
            p.SeeThroughInstances.AddRange(ReadArr<int>(r));
            // Store writes this value last. Reaching it with any other value means the sections
            // read did not line up with what was written.
            if (r.ReadInt32() != 6201837) { LastNote = "truncated cache"; return null; }
            LastNote = "from cache " + Path.GetFileName(path);
            return p;
        }
        catch (Exception e) { LastNote = "cache unreadable (" + e.Message + ")"; return null; }
    }

    public static void Store(string colPath, PrefabColliders p)
    {
        // Without a hash there is neither a path nor a key to store under.
        if (!Usable.Value || p == null || string.IsNullOrEmpty(p.Hash)) return;
        string path = PathFor(colPath, p.Hash), tmp = path + $".{Environment.ProcessId}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The inner block flushes and closes the temp file before it is moved.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            using (var w = new BinaryWriter(fs))
            {
                // BinaryWriter writes chars as UTF-8 by default, so these four ASCII chars are the
                // four ReadChars(4) expects back.
                w.Write(Magic.ToCharArray()); w.Write(Key(p.Hash));
                // A null MapHash is stored as "" and comes back as "", not null.
                w.Write(p.Version); w.Write(p.MapHash ?? "");
                WriteArr(w, p.Boxes); WriteArr(w, p.YawBoxes);
                w.Write(p.Meshes.Count); foreach (var m in p.Meshes) m.WriteBuilt(w);
                WriteArr(w, p.Instances);
                w.Write(p.Doors.Count);
                foreach (var d in p.Doors)
                {
                    w.Write(d.Name ?? ""); w.Write(d.Prefab ?? ""); w.Write(d.OpenTime); w.Write(d.Flags);
                    // Wrapped in a one-element list so WriteArr can be reused. TryLoad takes
                    // element [0].
                    WriteArr(w, new List<Matrix4x4> { d.Xf });
                    WriteArr(w, d.Closed); WriteArr(w, d.Open);
                }
                WriteArr(w, p.Ladders);
                w.Write(p.MapObjectsBaked);
                WriteArr(w, p.SeeThroughBoxes); WriteArr(w, p.SeeThroughInstances);
                w.Write(6201837);
            }
            // Write can fail AFTER a partial fill (disk full, AV lock) — only a fully written temp is
            // moved over the cache; a torn one is deleted below.
            File.Move(tmp, path, true);
        }
        catch { try { File.Delete(tmp); } catch { /* harmless leftover */ } }
    }

    /// <summary>
    /// Writes raw struct memory, so T's layout and padding are the file format. An empty list
    /// writes only its count, 0.
    /// </summary>
    private static void WriteArr<T>(BinaryWriter w, List<T> l) where T : struct
    {
        // One bulk byte write of the whole list.
        w.Write(l.Count);
        w.Write(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(l)));
    }

    private static T[] ReadArr<T>(BinaryReader r) where T : struct
    {
        // A negative count throws on allocation, which TryLoad reports as an unreadable cache.
        var a = new T[r.ReadInt32()];
        // ReadExactly: a truncated cache must throw (treated as an unreadable cache), not hand back
        // zero-filled structs.
        r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(a.AsSpan()));
        return a;
    }
}

using System.IO.Compression;
using System.Numerics;
using System.Text.Json;

namespace DorviTec.Map;

/// <summary>
/// Positions of the entities placed in each monument prefab, so they can be overlaid on the map.
/// The table is read once from a gzipped, tab-separated resource embedded in this library.
/// </summary>
public static class MonumentEntities
{
    /// <summary>
    /// All three tables are built by Load and assigned together. Keys compare case-insensitively.
    /// </summary>
    static Dictionary<string, List<(string Prefab, Vector3 Pos)>>? _table;
    // each entity's facing in prefab space, parallel to _table
    static Dictionary<string, List<Vector3>>? _fwd;

    // each entity's path inside its prefab, parallel to _table/_fwd
    static Dictionary<string, List<string>>? _paths;

    public static IReadOnlyList<(string Prefab, Vector3 Pos)> Of(string prefabPath)
    {
        Load();
        // A null or unknown path gives an empty list, never null.
        return prefabPath != null && _table!.TryGetValue(prefabPath, out var e) ? e : Array.Empty<(string, Vector3)>();
    }

    /// <summary>The path of entity <paramref name="i"/> inside its prefab -- "" if it cannot be said.</summary>
    public static string PathOf(string prefabPath, int i)
    {
        Load();
        return prefabPath != null && _paths!.TryGetValue(prefabPath, out var p) && i < p.Count ? p[i] : "";
    }

    public static Vector3 FacingOf(string prefabPath, int i)
    {
        Load();
        // An index with no stored facing gets -Z, the same as a row without a rotation.
        return prefabPath != null && _fwd!.TryGetValue(prefabPath, out var f) && i < f.Count ? f[i] : -Vector3.UnitZ;
    }

    static void Load()
    {
        // Loads once. A missing resource leaves empty tables that are never reread.
        if (_table != null) return;
        var table = new Dictionary<string, List<(string, Vector3)>>(StringComparer.OrdinalIgnoreCase);
        var fwd = new Dictionary<string, List<Vector3>>(StringComparer.OrdinalIgnoreCase);
        var paths = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // bundled with this library as an embedded resource
            using var stream = typeof(MonumentEntities).Assembly
                .GetManifestResourceStream("RoyaleCore.monument_entities.txt.gz");
            if (stream != null)
            {
                using var sr = new StreamReader(new GZipStream(stream, CompressionMode.Decompress));
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                List<(string, Vector3)>? cur = null;
                List<Vector3>? curF = null;
                List<string>? curP = null;
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    var f = line.Split('\t');
                    // A "P" row starts a prefab, and the "E" rows after it belong to it. A
                    // repeated prefab replaces its earlier rows, and E rows before any P are
                    // dropped.
                    if (f[0] == "P" && f.Length > 1)
                    {
                        table[f[1]] = cur = new();
                        fwd[f[1]] = curF = new();
                        paths[f[1]] = curP = new();
                    }
                    else if (f[0] == "E" && cur != null && f.Length >= 7)
                    {
                        // E fields: 1 entity, 2 path, 4–6 position, 7–10 rotation as x, y, z, w.
                        // Invariant culture keeps '.' as the decimal mark in every locale.
                        cur.Add((f[1], new(float.Parse(f[4], inv), float.Parse(f[5], inv), float.Parse(f[6], inv))));

                        // the entity faces along -Z of its rotation; rows without a rotation face -Z
                        var rot = f.Length >= 11
                            ? Quaternion.Normalize(new Quaternion(float.Parse(f[7], inv), float.Parse(f[8], inv), float.Parse(f[9], inv), float.Parse(f[10], inv)))
                            : Quaternion.Identity;
                        // One facing and one path go in per position, so index n lines up across
                        // all three tables.
                        curF!.Add(Vector3.Transform(-Vector3.UnitZ, rot));
                        curP!.Add(f.Length > 2 ? f[2] : "");
                    }
                }
            }
        }
        catch { /* missing/unreadable file = no overlay */ }
        _table = table;
        _fwd = fwd;
        _paths = paths;
    }

    /// <summary>Unity's euler angles (x, y, z in degrees) as a Quaternion in the frame the map's
    /// prefabs are placed in.</summary>
    public static Quaternion UnityEuler(Vector3 e)
    {
        // Half angles in radians, combined in Unity's Z, then X, then Y order.
        float ay = e.Y * (MathF.PI / 180f) * 0.5f, ax = e.X * (MathF.PI / 180f) * 0.5f, az = e.Z * (MathF.PI / 180f) * 0.5f;
        float cy = MathF.Cos(ay), sy = MathF.Sin(ay), cx = MathF.Cos(ax), sx = MathF.Sin(ax), cz = MathF.Cos(az), sz = MathF.Sin(az);
        float qx = cy * sx * cz + sy * cx * sz;
        float qy = sy * cx * cz - cy * sx * sz;
        float qz = cy * cx * sz - sy * sx * cz;
        float qw = cy * cx * cz + sy * sx * sz;
        // Negating x and y expresses the same rotation with the Z axis mirrored.
        return Quaternion.Normalize(new Quaternion(-qx, -qy, qz, qw));
    }

    /// <summary>Where a prefab-relative offset lands in the world, through the prefab's rotation
    /// and scale.</summary>
    public static Vector3 ToWorld(MapPrefab p, Vector3 local) =>
        p.Pos + Vector3.Transform(local * p.Scale, UnityEuler(p.Euler));
}

/*
 * Loads a gzip-compressed text table from the assembly's embedded resources on first use, building
 * a case-insensitive map from loot container prefab path to its spawn sets; a missing or
 * unreadable resource leaves the map empty. Parse turns P, S and T lines into sets, each holding
 * weighted prefabs and placement points. Place converts a stored point into world space for one
 * monument placement. Fill chooses which points receive containers and which prefab each gets,
 * drawing every random number from the caller's function. KindOf classifies a prefab path without
 * using the table.
 */
using System.Numerics;
using DorviTec.Items;

namespace DorviTec.Map;

/// <summary>
/// Every monument's loot container spawn sets, read from an embedded gzip table keyed by
/// loot container prefab path.
/// </summary>
public static class LootSpawns
{
    public sealed class Set
    {
        /// <summary>
        /// Parse raises any value below 1 to 1.
        /// </summary>
        public int MaxPop = 1;
        public int TickMin = 1;
        public int TickMax = 1;
        public string Name = "";
        public readonly List<(string Prefab, int Weight)> Prefabs = new();
        public readonly List<(Vector3 Pos, Quaternion Rot)> Points = new();
    }

    /// <summary>
    /// Stays null until the first Load and is then kept for the life of the process.
    /// </summary>
    private static Dictionary<string, List<Set>>? _table;

    /// <summary>Sets for one loot container prefab path, or empty if that container has no captured entry.</summary>
    public static IReadOnlyList<Set> Of(string? prefabPath)
    {
        Load();
        return prefabPath != null && _table!.TryGetValue(prefabPath, out var l) ? l : Array.Empty<Set>();
    }

    public static int TableCount { get { Load(); return _table!.Count; } }

    private static void Load()
    {
        // Once assigned, the table is reused as-is, even when it is empty.
        if (_table != null) return;
        var t = new Dictionary<string, List<Set>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var gz = typeof(LootSpawns).Assembly.GetManifestResourceStream(ResourceName);
            if (gz != null)
                using (var g = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionMode.Decompress))
                    Parse(new StreamReader(g), t);
        }
        catch { /* no table just means no world loot */ }
        // Assigned even after a failed read, so the load is never retried.
        _table = t;
    }

    private const string ResourceName = "RoyaleCore.monument_loot.txt.gz";

    /// <summary>The text that becomes <see cref="ResourceName"/>: P path, then S and T lines per set.</summary>
    public static void Parse(TextReader r, Dictionary<string, List<Set>> into)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        List<Set>? cur = null;
        Set? set = null;
        for (string? ln; (ln = r.ReadLine()) != null;)
        {
            var f = ln.Split('\t');
            // A repeated P path replaces the earlier list under that key. Resetting set means T
            // lines are ignored until the next S line.
            if (f[0] == "P" && f.Length > 1) { into[f[1]] = cur = new List<Set>(); set = null; }
            else if (f[0] == "S" && cur != null && f.Length >= 6)
            {
                set = new Set { Name = f[4] };
                // A failed TryParse writes 0. MaxPop is then raised to 1, while the tick values
                // stay at 0.
                int.TryParse(f[1], out set.MaxPop);
                int.TryParse(f[2], out set.TickMin);
                int.TryParse(f[3], out set.TickMax);
                set.MaxPop = Math.Max(1, set.MaxPop);
                for (int i = 5; i < f.Length; i++)
                {
                    int bar = f[i].IndexOf('|');
                    // Each field from the sixth onward reads "weight|prefab". Requiring bar > 0
                    // rejects an empty weight, and a weight below 1 becomes 1, so "0|x" is stored
                    // with weight 1.
                    if (bar > 0 && int.TryParse(f[i][..bar], out var w)) set.Prefabs.Add((f[i][(bar + 1)..], Math.Max(1, w)));
                }
                // A set with no usable prefab is discarded, and clearing set makes its T lines
                // skip.
                if (set.Prefabs.Count > 0) cur.Add(set); else set = null;
            }
            else if (f[0] == "T" && set != null && f.Length >= 3)
            {
                try
                {
                    var p = f[1].Split(' ');
                    var q = f[2].Split(' ');
                    // Position and rotation are space-separated and parsed with the invariant
                    // culture; rotation fields go in x y z w order. A short or malformed line
                    // lands in the catch and is skipped.
                    set.Points.Add((new Vector3(float.Parse(p[0], inv), float.Parse(p[1], inv), float.Parse(p[2], inv)),
                        Quaternion.Normalize(new Quaternion(float.Parse(q[0], inv), float.Parse(q[1], inv), float.Parse(q[2], inv), float.Parse(q[3], inv)))));
                }
                catch (Exception e) when (e is FormatException or IndexOutOfRangeException) { }
            }
        }
        // Removes sets without points from every list in the dictionary, including any lists it
        // held before this call.
        foreach (var l in into.Values) l.RemoveAll(s => s.Points.Count == 0);
    }

    /// <summary>World position of a captured point, given its monument's placement.</summary>
    public static (Vector3 Pos, float Yaw) Place((Vector3 Pos, Quaternion Rot) pt, Vector3 prefabPos, Quaternion prefabRot, Vector3 scale)
    {
        // Scale is applied in the monument's local space before rotation, and the result is then
        // offset by the monument position.
        var pos = prefabPos + Vector3.Transform(pt.Pos * scale, prefabRot);
        var fwd = Vector3.Transform(new Vector3(0, 0, -1), Quaternion.Normalize(prefabRot * pt.Rot));
        // The yaw comes from the -Z axis of the combined rotation, so identity rotations give a
        // yaw of 0.
        return (pos, MathF.Atan2(-fwd.X, -fwd.Z));
    }

    // Matched on the prefab path, so it works even where the map marker name is unhelpfully plain.
    public static LootKind? KindOf(string? lootPrefab)
    {
        if (string.IsNullOrEmpty(lootPrefab)) return null;
        var n = Path.GetFileNameWithoutExtension(lootPrefab).ToLowerInvariant();
        var pathLower = lootPrefab.ToLowerInvariant();
        // The first match wins. For example, a name containing both "elite" and "crate" returns
        // Elite, because that check runs before the generic crate check.
        if (n.Contains("barrel")) return LootKind.Barrel;
        if (pathLower.Contains("/dmloot/")) return LootKind.Crate;
        if (n.Contains("elite") || n.Contains("hackable")) return LootKind.Elite;
        if (n is "crate_normal" or "crate_ammunition" or "crate_underwater_advanced" || n.StartsWith("crate_normal_underwater") ||
            n.Contains("bradley") || n.Contains("heli")) return LootKind.Military;
        if (n.Contains("crate") || n.Contains("foodbox") || n.Contains("minecart") ||
            n.Contains("tech_parts") || n.Contains("vehicle_parts") || n.Contains("trash-pile") || n.Contains("food_cache")) return LootKind.Crate;
        return null;
    }

    /// <summary>The containers one set spawns: each on a distinct free point, with a prefab picked by weight.</summary>
    public static List<(string Prefab, int Point)> Fill(Set s, float density, Func<float> next)
    {
        var cons = new List<(string, int)>();
        int pop = Math.Min(s.MaxPop, s.Points.Count);
        if (density != 1f)
        {
            // A fractional population rounds up by chance.
            float want = pop * MathF.Max(0f, density);
            // Example: pop 3 with density 0.5 gives want 1.5, so the result is 1, or 2 when next()
            // is below 0.5. A negative density gives 0.
            pop = (int)want + (next() < want - (int)want ? 1 : 0);
            pop = Math.Min(pop, s.Points.Count);
        }
        if (pop <= 0) return cons;
        var free = Enumerable.Range(0, s.Points.Count).ToList();
        int total = s.Prefabs.Sum(e => e.Weight);
        for (int i = 0; i < pop && free.Count > 0; i++)
        {
            // The clamp keeps k in range if next() returns 1.
            int k = Math.Min(free.Count - 1, (int)(next() * free.Count));
            int pt = free[k];
            free.RemoveAt(k);
            float roll = next() * total;
            string pick = s.Prefabs[^1].Prefab;
            foreach (var (pre, w) in s.Prefabs)
                if ((roll -= w) <= 0) { pick = pre; break; }
            cons.Add((pick, pt));
        }
        return cons;
    }
}

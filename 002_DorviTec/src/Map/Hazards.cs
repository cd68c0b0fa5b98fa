using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace DorviTec.Map;

// Volumes where wire and cacti hurt a player, per prefab, read from a table
// embedded in the assembly.
//
// A volume is an oriented box: a centre and three half-axis vectors. Place
// scales, rotates and offsets it into the world.
public static class Hazards
{
    public const float WireDamage = 5f;
    public const float WireBleed = 5f;
    public const float CactusDamage = 2f;
    public const float CactusBleed = 2f;
    public const float HurtInterval = 0.5f;

    public enum Kind : byte { Wire, Cactus }

    /// <summary>
    /// The axes are half-extent vectors rather than unit vectors, so each one's length is the half
    /// size along it.
    /// </summary>
    public readonly record struct Vol(Kind Kind, Vector3 C, Vector3 A0, Vector3 A1, Vector3 A2)
    {
        public bool Touches(Vector3 p, float margin)
        {
            static bool Within(Vector3 d, Vector3 c, float m)
            {
                float l = c.Length();
                // The projection of d onto the axis direction must be within the half length plus
                // the margin. For A0 = (2,0,0) and margin 0.5, x = 2.5 touches. A near-zero axis
                // sets no limit along it.
                return l < 0.0001f || MathF.Abs(Vector3.Dot(d, c) / l) <= l + m;
            }
            Vector3 d = p - C;
            return Within(d, A0, margin) && Within(d, A1, margin) && Within(d, A2, margin);
        }

        /// <summary>
        /// The sum of the half-axis lengths bounds the distance from the centre to any corner, so
        /// it serves as a broad-phase radius.
        /// </summary>
        public float Reach => A0.Length() + A1.Length() + A2.Length();
    }

    // The table is tab-separated:
    //   P <prefab path>                                      starts a prefab's list
    //   H <kind> damage|obstacle <centre> <a0> <a1> <a2>    one volume, vectors as "x y z"
    // A kind containing "cactus" is a cactus, anything else is wire.
    static Dictionary<string, List<Vol>>? _table;

    public static IReadOnlyList<Vol> Of(string? prefabPath)
    {
        Load();
        // A null or unlisted path gives an empty list.
        return prefabPath != null && _table!.TryGetValue(prefabPath, out var v) ? v : Array.Empty<Vol>();
    }

    public static int TableCount { get { Load(); return _table!.Count; } }

    static void Load()
    {
        // The table is set even when the resource is missing or reading throws. The body therefore
        // runs once, and lines parsed before an error are kept.
        if (_table != null) return;
        var t = new Dictionary<string, List<Vol>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using Stream? s = typeof(Hazards).Assembly.GetManifestResourceStream("RoyaleCore.monument_hazards.txt");
            if (s != null) Parse(new StreamReader(s), t);
        }
        catch { }
        _table = t;
    }

    public static void Parse(TextReader r, Dictionary<string, List<Vol>> into)
    {
        var ic = CultureInfo.InvariantCulture;
        List<Vol>? cur = null;
        // Volumes marked as damaging, across all prefabs.
        var damage = new HashSet<Vol>();
        for (string? line; (line = r.ReadLine()) != null;)
        {
            var f = line.Split('\t');
            // A repeated P line replaces that prefab's earlier list. H lines before any P line, or
            // with fewer than seven fields, are ignored.
            if (f[0] == "P" && f.Length > 1) cur = into[f[1]] = new List<Vol>();
            else if (f[0] == "H" && cur != null && f.Length >= 7)
            {
                // Invariant culture makes numbers parse with a decimal point whatever the server
                // locale.
                Func<string, Vector3> v = s => { var p = s.Split(' '); return new Vector3(float.Parse(p[0], ic), float.Parse(p[1], ic), float.Parse(p[2], ic)); };
                var kind = f[1].Contains("cactus", StringComparison.OrdinalIgnoreCase) ? Kind.Cactus : Kind.Wire;
                try
                {
                    var vol = new Vol(kind, v(f[3]), v(f[4]), v(f[5]), v(f[6]));
                    cur.Add(vol);
                    // Vol compares by value, so an obstacle equal in every field to a damaging
                    // volume also counts as damaging.
                    if (f[2] == "damage") damage.Add(vol);
                }
                catch (FormatException) { }
            }
        }
        // A prefab that has any damaging volume keeps only its damaging ones;
        // a prefab with none keeps its obstacles.
        foreach (var list in into.Values)
            if (list.Any(damage.Contains)) list.RemoveAll(v => !damage.Contains(v));
    }

    // An object's place in the world: its extent scaled on each axis, turned
    // by its rotation, and offset from its position.
    public static Vol Place(Vol v, Vector3 pos, Quaternion rot, Vector3 scale) => v with
    {
        C = pos + Vector3.Transform(v.C * scale, rot),
        A0 = Vector3.Transform(v.A0 * scale, rot),
        A1 = Vector3.Transform(v.A1 * scale, rot),
        A2 = Vector3.Transform(v.A2 * scale, rot),
    };

    // A cactus is an upright box standing on its position, sized by its scale.
    public static Vol Cactus(Vector3 pos, Quaternion rot, Vector3 scale)
    {
        // A floor of 0.3 keeps tiny scales from collapsing the box. At scale (1,1,1) the box is
        // 0.9 wide and 2.2 tall.
        float h = MathF.Max(0.3f, scale.Y), w = MathF.Max(0.3f, scale.X);
        float r = 0.45f * w, half = 1.1f * h;
        // The centre is raised by the half height, so the box's base rests on pos.
        return new Vol(Kind.Cactus, pos + new Vector3(0, half, 0), new Vector3(r, 0, 0), new Vector3(0, half, 0), new Vector3(0, 0, r));
    }
}

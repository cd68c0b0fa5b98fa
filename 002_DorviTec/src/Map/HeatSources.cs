using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Reflection;

namespace DorviTec.Map
{
    /// <summary>Where the things that make heat stand, per prefab, read from the embedded
    /// monument_heat.txt table together with each placement's reach.</summary>
    public static class HeatSources
    {
        /// <summary>The span a source's reach is clamped to; a missing or malformed reach
        /// counts as the smallest.</summary>
        public const float MinReach = 3.5f, MaxReach = 8f;

        /// <summary>
        /// Null until the first Load, then kept for every later call.
        /// </summary>
        static Dictionary<string, List<(Vector3 pos, float reach)>> _table;

        /// <summary>Every placement of this prefab, or an empty list.</summary>
        public static IReadOnlyList<(Vector3 pos, float reach)> Of(string prefabPath)
        {
            Load();
            // A null path gets the empty array rather than a lookup.
            return prefabPath != null && _table.TryGetValue(prefabPath, out var l) ? l : System.Array.Empty<(Vector3, float)>();
        }

        /// <summary>How many prefabs the table lists.</summary>
        public static int TableCount { get { Load(); return _table.Count; } }

        static void Load()
        {
            if (_table != null) return;
            var t = new Dictionary<string, List<(Vector3, float)>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Without the resource the table stays empty and is never read again.
                using var s = typeof(HeatSources).Assembly.GetManifestResourceStream("RoyaleCore.monument_heat.txt");
                if (s != null)
                {
                    using var r = new StreamReader(s);
                    var ci = CultureInfo.InvariantCulture;
                    const NumberStyles ns = NumberStyles.Float;
                    List<(Vector3, float)> cur = null;
                    for (string line; (line = r.ReadLine()) != null;)
                    {
                        var f = line.Split('\t');
                        // A P row starts a prefab's list, and a repeated path replaces the earlier
                        // list. T rows need at least five fields, and a T row before any P row is
                        // ignored.
                        if (f[0] == "P" && f.Length > 1) t[f[1]] = cur = new();
                        else if (f[0] == "T" && cur != null && f.Length >= 5)
                        {
                            var xyz = f[3].Split(' ');
                            if (xyz.Length == 3 && float.TryParse(xyz[0], ns, ci, out float x)
                                && float.TryParse(xyz[1], ns, ci, out float y) && float.TryParse(xyz[2], ns, ci, out float z))
                                cur.Add((new(x, y, z), Math.Clamp(
                                    float.TryParse(f[4], ns, ci, out float rch) ? rch : MinReach, MinReach, MaxReach)));
                        }
                    }
                }
            }
            catch { }
            // Assigned even after a read failure, so rows read before it are kept.
            _table = t;
        }
    }
}

/*
 * Fills the prefab-to-rails table once from an embedded tab-separated text resource through Parse,
 * which also accepts any reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using DorviTec.Map;

namespace DorviTec.Vehicles;

public static partial class PrefabRails
{
    public static int TableCount { get { Load(); return _table!.Count; } }
    private static void Load()
    {
        if (_table != null) return;
        // Keys compare case-insensitively, so prefab paths match regardless of letter case.
        var t = new Dictionary<string, List<Vector3[]>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var s = typeof(PrefabRails).Assembly.GetManifestResourceStream("RoyaleCore.monument_rails.txt");
            if (s != null) Parse(new StreamReader(s), t);
        }
        catch { /* no resource, no rails */ }
        // The table is stored even when the resource is missing or reading fails, keeping whatever
        // was parsed, so later calls never retry.
        _table = t;
    }
    /// <summary>
    /// Reads "P\tpath" lines that start a prefab and "S\t…\tx y z;x y z;…" lines
    /// that add a rail of at least two points to it. Malformed lines are skipped.
    /// </summary>
    public static void Parse(TextReader r, Dictionary<string, List<Vector3[]>> into)
    {
        var inv = CultureInfo.InvariantCulture;
        List<Vector3[]>? cur = null;
        string? line;
        while ((line = r.ReadLine()) != null)
        {
            var f = line.Split('\t');
            try
            {
                // A repeated P line replaces that path's earlier rails; S lines before any P are
                // ignored.
                if (f[0] == "P" && f.Length > 1) into[f[1]] = cur = new List<Vector3[]>();
                else if (f[0] == "S" && f.Length >= 3 && cur != null)
                {
                    // Points split on ';' and coordinates on single spaces, in invariant culture.
                    // A bad number or missing coordinate throws and drops the whole line.
                    var pts = f[2].Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => { var c = p.Split(' '); return new Vector3(
                            float.Parse(c[0], inv), float.Parse(c[1], inv), float.Parse(c[2], inv)); })
                        .ToArray();
                    // Rails with a single point are dropped.
                    if (pts.Length >= 2) cur.Add(pts);
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException) { }
        }
    }
}

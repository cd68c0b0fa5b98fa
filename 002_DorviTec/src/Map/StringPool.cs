/*
 * Maps numeric ids to strings read from text lines; a missing file gives an empty pool, and Get
 * returns null for unknown ids.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorviTec.Map;

public sealed class StringPool
{
    readonly Dictionary<uint, string> _byId = new();
    public int Count => _byId.Count;

    public string? Get(uint id) => _byId.TryGetValue(id, out string? s) ? s : null;

    // One per line: decimal id, " - ", path.
    public static StringPool Load(string path)
    {
        if (!File.Exists(path)) return new StringPool();
        return FromLines(File.ReadLines(path));
    }

    public static StringPool FromLines(IEnumerable<string> lines)
    {
        var p = new StringPool();
        foreach (string line in lines)
        {
            int dash = line.IndexOf(" - ", StringComparison.Ordinal);
            // A line with no separator, or one starting with it, is skipped, as is one whose id
            // fails to parse.
            if (dash <= 0) continue;
            // A repeated id keeps the last value; everything after the first separator is kept, so
            // "12 - a - b" maps 12 to "a - b".
            if (uint.TryParse(line.AsSpan(0, dash), out uint id))
                p._byId[id] = line.Substring(dash + 3);
        }
        return p;
    }
}

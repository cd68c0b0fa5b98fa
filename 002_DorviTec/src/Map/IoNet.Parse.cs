using System.Globalization;
using System.Numerics;

namespace DorviTec.Map;

public sealed partial class IoNet
{
    /// <summary>
    /// Reads the monument IO table: tab-separated lines, "P path" starts a prefab's topology,
    /// "N index class prefabId name local rot [door|-] [key=value ...]" adds a component (vectors
    /// as "x y z", the rotation as "x y z w"), "W from fromSlot to toSlot type" adds a wire. A
    /// line that doesn't parse is skipped.
    /// </summary>
    static void Parse(TextReader r, Dictionary<string, Proto> into)
    {
        var ic = CultureInfo.InvariantCulture;
        Proto? cur = null;
        for (string? line; (line = r.ReadLine()) != null;)
        {
            var f = line.Split('\t');
            try
            {
                if (f[0] == "P" && f.Length > 1) cur = into[f[1]] = new Proto();
                else if (f[0] == "N" && cur != null && f.Length >= 7)
                {
                    var q = f[6].Split(' ');
                    var n = new ProtoNode
                    {
                        Index = int.Parse(f[1], ic), Class = f[2], PrefabId = uint.Parse(f[3], ic), Name = f[4],
                        Local = ParseVector(f[5]),
                        Rot = new Quaternion(float.Parse(q[0], ic), float.Parse(q[1], ic), float.Parse(q[2], ic), float.Parse(q[3], ic)),
                        Door = f.Length > 7 && f[7] != "-" ? ParseVector(f[7]) : null,
                    };
                    for (int i = 8; i < f.Length; i++)
                    {
                        int eq = f[i].IndexOf('=');
                        if (eq > 0) n.Set[f[i][..eq]] = float.Parse(f[i][(eq + 1)..], ic);
                    }
                    cur.Nodes.Add(n);
                }
                else if (f[0] == "W" && cur != null && f.Length >= 6)
                    cur.Wires.Add((int.Parse(f[1], ic), int.Parse(f[2], ic), int.Parse(f[3], ic), int.Parse(f[4], ic), int.Parse(f[5], ic)));
            }
            catch (FormatException) { }
            catch (IndexOutOfRangeException) { }
        }
    }
}

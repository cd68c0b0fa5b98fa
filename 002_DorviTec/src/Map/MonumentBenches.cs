using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// The stationary repair benches and workbenches placed in monuments, for overlaying on the map.
/// Read from the same table MonumentEntities serves.
/// </summary>
public static class MonumentBenches
{
    /// <summary>One bench at its world position with its yaw; Repair marks a repair bench, Level is
    /// a workbench's tier (1 for repair benches).</summary>
    public readonly record struct Bench(Vector3 Pos, float Yaw, bool Repair, int Level);

    public static List<Bench> Find(GameMap map)
    {
        var outL = new List<Bench>();
        foreach (var m in map.Prefabs)
        {
            // Only prefabs under a /monument/ folder carry benches.
            if (string.IsNullOrEmpty(m.Path) || !m.Path.Contains("/monument/", StringComparison.OrdinalIgnoreCase)) continue;
            var list = MonumentEntities.Of(m.Path);
            for (int n = 0; n < list.Count; n++)
            {
                var (ent, lp) = list[n];
                bool repair = ent.StartsWith("repairbench", StringComparison.OrdinalIgnoreCase);
                bool work = ent.StartsWith("workbench", StringComparison.OrdinalIgnoreCase);
                if (!repair && !work) continue;
                // Facing in prefab space is turned by the monument's rotation. Scale does not
                // affect it.
                var fwd = Vector3.Transform(MonumentEntities.FacingOf(m.Path, n), MonumentEntities.UnityEuler(m.Euler));

                // a workbench carries its tier as the digit after "workbench"
                int level = work && ent.Length > 9 && char.IsDigit(ent[9]) ? ent[9] - '0' : 1;
                // Yaw is in radians, with facing -Z as 0 and facing +X as -π/2.
                outL.Add(new(MonumentEntities.ToWorld(m, lp), MathF.Atan2(-fwd.X, -fwd.Z), repair, level));
            }
        }
        return outL;
    }
}

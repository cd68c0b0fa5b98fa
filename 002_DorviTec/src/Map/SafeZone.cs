using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// A monument's safe zone, with the turrets, benches, shops and vehicle pads placed inside it.
/// </summary>
public sealed class SafeZone
{
    /// <summary>
    /// The zone's position in the list Find returns.
    /// </summary>
    public int Index;
    public string Name = "";
    public Vector3 Pos;

    /// <summary>
    /// Radius of the zone in metres, measured flat.
    /// </summary>
    public float Radius;

    // sentry turrets and workbenches placed in the monument; each rig flags a bandit turret and
    // carries its yaw
    public readonly List<Vector3> Turrets = new(), Workbenches = new();
    public readonly List<(bool Scientist, float Yaw)> TurretRigs = new();

    public readonly List<(Vector3 Pos, float Yaw)> RepairBenches = new();
    public readonly List<(Vector3 Pos, float Yaw, DorviTec.Items.ShopKind Kind)> Shops = new();

    public readonly List<(Vector3 Pos, float Yaw, DorviTec.Items.ShopKind Kind)> VehiclePads = new();

    public bool Contains(Vector3 p)
    {
        var d = new Vector3(p.X - Pos.X, 0, p.Z - Pos.Z);
        // Height is ignored, and a point exactly on the radius is outside.
        return d.LengthSquared() < Radius * Radius;
    }

    // one row per kind of monument that carries a safe zone: a fragment of its prefab path, the
    // zone's name and its radius
    static readonly (string PathPart, string Name, float Radius)[] Kinds =
    [
        ("compound", "Outpost", 100f),
        ("bandit_town", "Bandit Camp", 85f),
        ("fishing_village", "Fishing Village", 45f),
    ];

    // A monument gets at most one zone: the first kind whose path fragment it contains.
    public static List<SafeZone> Find(GameMap map)
    {
        var outL = new List<SafeZone>();
        foreach (var p in map.Prefabs)
        {
            if (string.IsNullOrEmpty(p.Path) || !p.Path.Contains("/monument/", StringComparison.OrdinalIgnoreCase)) continue;
            // The loop stops at the first matching kind, so Kinds order decides ties. Any path
            // containing fishing_village, large ones included, gets 45 m.
            foreach (var (part, name, radius) in Kinds)
            {
                if (!p.Path.Contains(part, StringComparison.OrdinalIgnoreCase)) continue;
                // The zone is centred on the prefab origin.
                var z = new SafeZone { Index = outL.Count, Name = name, Pos = p.Pos, Radius = radius };

                var list = MonumentEntities.Of(p.Path);
                // Entities join because they belong to the monument prefab. No radius test is
                // made.
                for (int n = 0; n < list.Count; n++)
                {
                    var (ent, lp) = list[n];
                    var world = MonumentEntities.ToWorld(p, lp);

                    if (ent.StartsWith("sentry", StringComparison.OrdinalIgnoreCase))
                    {
                        var fwd = Vector3.Transform(MonumentEntities.FacingOf(p.Path, n), MonumentEntities.UnityEuler(p.Euler));
                        // Turrets and TurretRigs are appended together, so the same index refers
                        // to the same turret in both.
                        z.Turrets.Add(world);
                        z.TurretRigs.Add((ent.Contains("bandit", StringComparison.OrdinalIgnoreCase),
                                          MathF.Atan2(-fwd.X, -fwd.Z)));
                    }
                    else if (ent.StartsWith("workbench", StringComparison.OrdinalIgnoreCase))
                    {
                        z.Workbenches.Add(world);
                    }
                    else if (ent.StartsWith("repairbench", StringComparison.OrdinalIgnoreCase))
                    {
                        var rb = Vector3.Transform(MonumentEntities.FacingOf(p.Path, n), MonumentEntities.UnityEuler(p.Euler));
                        z.RepairBenches.Add((world, MathF.Atan2(-rb.X, -rb.Z)));
                    }
                    else if (DorviTec.Items.Shops.PadKindOf(ent) is { } pad)
                    {
                        var f = Vector3.Transform(MonumentEntities.FacingOf(p.Path, n), MonumentEntities.UnityEuler(p.Euler));
                        float pyaw = MathF.Atan2(-f.X, -f.Z);

                        z.VehiclePads.Add((world, pyaw, pad));
                    }
                    else if (DorviTec.Items.Shops.KindOf(ent) is { } shopKind)
                    {
                        var f = Vector3.Transform(MonumentEntities.FacingOf(p.Path, n), MonumentEntities.UnityEuler(p.Euler));
                        float syaw = MathF.Atan2(-f.X, -f.Z);
                        z.Shops.Add((world, syaw, shopKind));
                    }
                }
                outL.Add(z);
                // A monument never gets more than one zone.
                break;
            }

        }
        return outL;
    }
}

using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// The barricade blockers the two oil rigs carry. The transforms are
/// written in the monument's own axes; Of turns one into a world position
/// and a yaw for the monument the map placed.
/// </summary>
public static class MonumentBlockers
{
    public const string Prefab =
        "assets/content/structures/monument_blockers/monumentblocker_barricades.entity.prefab";
    public const byte EntityState = 2;

    public readonly record struct Spot(MapPrefab Monument, Vector3 Pos, float Yaw);

    /// <summary>
    /// Positions and rotations are in the monument's own axes; only the Y parts of the rotations
    /// are non-zero, so each is a turn about the vertical.
    /// </summary>
    private static readonly (string Monument, Vector3 Pos, Quaternion Rot)[] Table =
    {
        ("oilrig_1",
            new Vector3(-12.013f, 36.145f, -1.477f),
            new Quaternion(0f, -0.707107f, 0f, 0.707106f)),
        ("oilrig_2",
            new Vector3(22.286f, 27.0453f, 9.357f),
            new Quaternion(0f, 0.719598f, 0f, 0.694391f))
    };

    /// <returns>Null unless the prefab is a monument listed in the table.</returns>
    public static Spot? Of(MapPrefab p)
    {
        if (p == null || p.Path == null ||
            !p.Path.Contains("/monument/", System.StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var name = System.IO.Path.GetFileNameWithoutExtension(p.Path);
        foreach (var (monument, pos, rot) in Table)
        {
            // The whole file name must match, so oilrig_10 would not count as oilrig_1.
            if (!string.Equals(name, monument, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var r = MonumentEntities.UnityEuler(p.Euler);
            // r * rot applies the blocker's own turn first, then the monument's; Normalize keeps
            // the product at unit length.
            var fwd = Vector3.Transform(new Vector3(0f, 0f, -1f),
                Quaternion.Normalize(r * rot));
            // Yaw is in radians: a blocker whose -Z ends up along world -Z gets Atan2(0, 1) = 0.
            return new Spot(p, MonumentEntities.ToWorld(p, pos),
                MathF.Atan2(-fwd.X, -fwd.Z));
        }
        return null;
    }

    public static List<Spot> Find(GameMap map)
    {
        var l = new List<Spot>();
        if (map?.Prefabs == null)
        {
            return l;
        }
        foreach (var p in map.Prefabs)
        {
            if (Of(p) is { } s)
            {
                l.Add(s);
            }
        }
        return l;
    }
}

/*
 * Turns a placed prefab into oriented trigger boxes, each flagged as terrain or not: a trigger
 * prefab yields one box from its own transform, any other prefab the boxes a lookup table lists
 * for its path.
 */
using System.Numerics;

namespace DorviTec.Map;

public sealed partial class GameMap
{
    /// <summary>
    /// The trigger volumes a prefab places, as oriented boxes: whether the box belongs to
    /// the terrain, its centre, its half size and its three axes.
    /// </summary>
    private static IEnumerable<(bool Terrain, Vector3 Centre, Vector3 Half, Vector3 AxisX, Vector3 AxisY, Vector3 AxisZ)> PrefabVolumes(MapPrefab p)
    {
        // A null path becomes empty, so the tests and lookups below simply find nothing.
        var path = p.Path ?? "";
        var rotation = MonumentEntities.UnityEuler(p.Euler);
        Vector3 Axis(Vector3 d) => Vector3.Normalize(Vector3.Transform(d, rotation));
        // Other trigger prefabs yield nothing and never reach the tables.
        if (path.Contains("volumes_and_triggers", StringComparison.Ordinal))
        {
            var terrain = path.Contains("terrain_trigger", StringComparison.Ordinal);
            if (terrain
                || path.Contains("water_trigger", StringComparison.Ordinal)
                || path.Contains("water_culling_volume", StringComparison.Ordinal))
            {
                // The scale is the full box size: (4,2,6) gives half extents (2,1,3).
                yield return (terrain, p.Pos, Vector3.Abs(p.Scale) * 0.5f,
                    Axis(Vector3.UnitX), Axis(Vector3.UnitY), Axis(Vector3.UnitZ));
            }
            yield break;
        }
        var scale = Vector3.Abs(p.Scale);
        // The length of an axis scaled by the prefab's scale: axis (0.6,0.8,0) under scale (1,2,1)
        // gives about 1.71.
        float Stretch(Vector3 a) =>
            MathF.Sqrt(a.X * a.X * scale.X * scale.X + a.Y * a.Y * scale.Y * scale.Y + a.Z * a.Z * scale.Z * scale.Z);
        // Both tables are searched, the plain one first, so a path listed in each yields both
        // kinds.
        foreach (var (terrain, table) in new[] { (false, Table.Value), (true, TerrainTable.Value) })
        {
            if (!table.TryGetValue(path, out var boxes))
            {
                continue;
            }
            foreach (var (offset, half, axisX, axisY, axisZ) in boxes)
            {
                // The offset takes the signed scale, so a mirrored prefab mirrors where its boxes
                // sit.
                yield return (terrain,
                    p.Pos + Vector3.Transform(offset * p.Scale, rotation),
                    new Vector3(half.X * Stretch(axisX), half.Y * Stretch(axisY), half.Z * Stretch(axisZ)),
                    Axis(axisX), Axis(axisY), Axis(axisZ));
            }
        }
    }
}

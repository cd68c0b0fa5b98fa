using System.Numerics;
using DorviTec.Physics;

namespace DorviTec.Map;

/// <summary>
/// What the shovel is and is not allowed to do to the ground, kept out of the dig logic
/// itself so every caller gets the same answer.
/// </summary>
public static class DigRules
{
    /// <summary>The kinds of ground the shovel is not allowed to dig into.</summary>
    public const Topo Blocked =
        Topo.Cliff | Topo.Ocean | Topo.Monument | Topo.Road | Topo.Swamp | Topo.River | Topo.Lake | Topo.Rail | Topo.Building;

    /// <summary>Nothing within this distance of a monument's radius is diggable.</summary>
    public const float MonumentMargin = 6;

    /// <summary>And no road has a hole opened under it, either.</summary>
    public const float RoadMargin = 5;

    public const float SolidMargin = 1.2f;

    /// <summary>How far around the dug cell a collider still counts as in the way, unless configured otherwise.</summary>
    public const float DefaultPrefabDistance = 1.2f;

    /// <summary>The farthest the prefab distance can be set from the configuration.</summary>
    public const float MaxPrefabDistance = 20f;

    /// <summary>The size passed to both collider tests.</summary>
    public const float BigSize = 2.5f;

    /// <summary>The reach of the small test, in height cells.</summary>
    public const float SmallReach = 0.71f;

    /// <summary>A prefab distance kept between zero and the cap; a value that is not finite is the default.</summary>
    public static float ClampPrefabDistance(float metres) =>
        !float.IsFinite(metres) ? DefaultPrefabDistance : System.Math.Clamp(metres, 0, MaxPrefabDistance);

    /// <summary>
    /// The reason a point cannot be dug under, in the words the hint text uses, or
    /// null when the ground in front of the player can be dug.
    /// </summary>
    public static string? Blocks(GameMap map, ColliderWorld? world, float x, float z) =>
        Blocks(map, world, x, z, map?.Dig.PrefabDistance ?? DefaultPrefabDistance);

    /// <summary>The same, at the distance the test is made from the player.</summary>
    public static string? Blocks(GameMap? map, ColliderWorld? world, float x, float z, float prefabDistance)
    {
        // Anything within 12 m of the edge counts as the edge, as does a map with no height field.
        if (map?.Heights == null || !map.InBounds(x, z, 12f))
        {
            return "the edge of the map";
        }
        var cell = map.Dig.CellCentre(x, z);
        var edge = map.HeightCell;
        var level = map.Height(cell.X, cell.Y);
        // Water up to 0.35 m below the ground still blocks.
        if (map.WaterLevel(cell.X, cell.Y) > level - 0.35f)
        {
            return "water";
        }
        if ((map.TopologyAt(cell.X, cell.Y) & (int)Blocked) != 0)
        {
            return "this kind of ground";
        }
        // The original normal is used so a hole's own walls never count. A normal Y of 0.82 is a
        // lean of about 35 degrees.
        if (map.Dig.OriginalNormalY(cell.X, cell.Y) < 0.82f)
        {
            return "a slope";
        }
        foreach (var m in map.Monuments)
        {
            // The distance is measured flat, ignoring height.
            if (MathX.Dist2D(m.Pos, new Vector3(cell.X, 0, cell.Y)) < m.Radius + MonumentMargin)
            {
                return "a monument";
            }
        }
        foreach (var road in map.Roads)
        {
            // Each pair of consecutive road points is one segment, so a road with a single point
            // blocks nothing.
            for (var i = 1; i < road.Length; i++)
            {
                if (MathX.DistToSegment2D(
                        new Vector2(cell.X, cell.Y),
                        new Vector2(road[i - 1].X, road[i - 1].Z),
                        new Vector2(road[i].X, road[i].Z)) < RoadMargin)
                {
                    return "a road";
                }
            }
        }

        // What is in the way is a solid collider near the cell.
        if (world != null)
        {
            // For example, with a 1 m cell and the default distance this is 0.75 + 1.2 = 1.95 m.
            var margin = edge * 0.75f + ClampPrefabDistance(prefabDistance);
            // The vertical band runs from 0.6 m below the current ground to 2.2 m above the
            // original ground, so a deep hole does not lift it.
            var eye = map.Dig.OriginalHeight(cell.X, cell.Y) + 2.2f;
            // The wide test runs first. The narrow test then catches colliders within about one
            // cell of the centre.
            if (world.SolidIn(cell.X, cell.Y, margin, level - 0.6f, eye, true, BigSize) is { } big)
            {
                return big == "box" ? "something standing there" : "a rock";
            }
            if (world.SolidIn(cell.X, cell.Y, edge * SmallReach, level - 0.6f, eye, false, BigSize) is { } small)
            {
                return small == "box" ? "something standing there" : "a rock";
            }
        }
        return null;
    }
}

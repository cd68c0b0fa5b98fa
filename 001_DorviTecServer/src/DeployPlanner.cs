using System.Numerics;
using DorviTec.Building;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;

namespace DorviTec.Server;

/// <summary>
/// Where a deployable item goes from the player's aim: doors into a free doorway, window bars
/// into a free window, everything else standing on level ground within reach.
/// </summary>
public static class DeployPlanner
{
    /// <summary>How far from the eye an item can be put down.</summary>
    public const float Reach = 4f;
    /// <summary>Steepest ground (normal's Y) an item may stand on.</summary>
    public const float MinGroundNormalY = 0.7f;

    public sealed class Plan
    {
        public bool Valid;
        public string Reason = "";
        public Vector3 Pos;
        public float Yaw;
        /// <summary>The doorway or window block a door or bars hang in; 0 otherwise.</summary>
        public uint Doorway;
    }

    public static Plan Resolve(ItemDef def, Vector3 eye, Vector3 aim, float yaw, byte rot, int team,
        ColliderWorld world, BuildingSet buildings, GameMap map)
    {
        var dep = def.Deploy;
        var plan = new Plan();
        var hit = world.Raycast(eye, aim, Reach, ColLayer.World | ColLayer.Building | ColLayer.Deployable);
        if (dep.OnWallsOnly) return InOpening(plan, dep.Kind == DeployKind.Door ? BlockType.Doorway : BlockType.Window, hit, team, buildings);

        if (!hit.Hit) { plan.Reason = "Too far away."; return plan; }
        if (!hit.Terrain && hit.Layer == ColLayer.Deployable) { plan.Reason = "Occupied."; return plan; }
        if (hit.Normal.Y < MinGroundNormalY) { plan.Reason = "Too steep."; return plan; }
        var pos = hit.Point;
        if (!map.InBounds(pos.X, pos.Z, 12f)) { plan.Reason = "Out of bounds."; return plan; }
        if (map.WaterLevel(pos.X, pos.Z) > pos.Y + 0.1f) { plan.Reason = "In water."; return plan; }
        if (!buildings.HasPrivilege(team, pos)) { plan.Reason = "Building blocked."; return plan; }
        // Each rot step turns the item a quarter turn from the way the player looks.
        float y = MathX.WrapAngle(yaw + rot * MathF.PI / 2f);
        if (Blocked(world, pos, dep.Half)) { plan.Reason = "Not enough room."; return plan; }
        plan.Valid = true;
        plan.Pos = pos;
        plan.Yaw = y;
        return plan;
    }

    /// <summary>A door or bars: the aimed block must be a free opening of the wanted type.</summary>
    static Plan InOpening(Plan plan, BlockType type, in RayHit hit, int team, BuildingSet buildings)
    {
        string what = type == BlockType.Doorway ? "doorway" : "window";
        if (!hit.Hit || hit.Terrain || !buildings.Blocks.TryGetValue(hit.Entity, out var blk) || blk.Type != type
            || !buildings.Buildings.TryGetValue(blk.Building, out var b))
        {
            plan.Reason = $"Aim at a {what}.";
            return plan;
        }
        if (buildings.DoorOn.ContainsKey(blk.Id)) { plan.Reason = $"That {what} is taken."; return plan; }
        var pos = b.ToWorld(BuildGeo.EdgeLocal(blk));
        if (!buildings.HasPrivilege(team, pos)) { plan.Reason = "Building blocked."; return plan; }
        plan.Valid = true;
        plan.Pos = pos;
        plan.Yaw = b.Yaw;
        plan.Doorway = blk.Id;
        return plan;
    }

    /// <summary>Whether a solid box other than the ground below cuts into the item's footprint.</summary>
    static bool Blocked(ColliderWorld world, Vector3 pos, Vector3 half)
    {
        var boxes = new List<Box>();
        float r = MathF.Max(half.X, half.Z);
        world.Query(pos.X - r, pos.Z - r, pos.X + r, pos.Z + r, boxes);
        // A 5 cm margin lets it sit on a floor or touch a wall.
        float y0 = pos.Y + 0.05f, y1 = pos.Y + half.Y * 2f;
        float fit = MathF.Max(0.05f, MathF.Min(half.X, half.Z) - 0.05f);
        foreach (var b in boxes)
            if (b.Alive && b.Layer != ColLayer.MeleeOnly && b.Bottom < y1 && b.Top > y0
                && ColliderWorld.CircleOverlapsBox(in b, pos.X, pos.Z, fit))
                return true;
        return false;
    }
}

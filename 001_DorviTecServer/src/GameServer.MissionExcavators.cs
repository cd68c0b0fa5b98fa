/*
 * Admin testing tools for the underwater lab, plus the excavator mission words. AdminLab finds the
 * moon pools, settles on one (an index from the arguments, or the one nearest the caller), then
 * branches on a subcommand. The subcommands report status, kill players in the lab, move a
 * submarine, list or open doors, or place the caller at the pool, a door or a lab floor.
 * MissionWordsExcavators adds this mission's action and condition words to the shared sets.
 * MissionActionExcavators sends a JSON action to the scatter, submarine-spawn or removal handler.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using DorviTec.Building;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;
using DorviTec.Combat;
using DorviTec.Vehicles;
using DorviTec.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// a[2] names the subcommand and defaults to "pool". Whenever a[3] parses as an integer, it
    /// also selects the pool, including for subcommands that read a[3] for something else.
    /// </summary>
    private string AdminLab(ServerPlayer p, string[] a)
    {
        var inv = CultureInfo.InvariantCulture;
        var pools = LabPools();
        if (pools.Count == 0)
            return "this map has no underwater lab (no moon pool)";
        var what = a.Length > 2 ? a[2] : "pool";
        // With 3 pools, "7" clamps to 2 and "-5" to 0. Text that is not a number gives -1, which
        // means the nearest pool.
        int pick = a.Length > 3 && int.TryParse(a[3], out var n) ? Math.Clamp(n, 0, pools.Count - 1) : -1;
        // Nearness is ranked by Horizontal2 of the offset from each pool's Top, so height is left
        // out.
        var pool = pick >= 0 ? pools[pick] : pools.OrderBy(q => Horizontal2(p.Move.Pos - q.Top)).First();
        if (what == "status")
        {
            return $"{pools.Count} moon pools; nearest: module {pool.Module.X.ToString("F1", inv)} " +
                   $"{pool.Module.Y.ToString("F1", inv)} {pool.Module.Z.ToString("F1", inv)} top {pool.Top.Y.ToString("F2", inv)} " +
                   $"floor {pool.Floor.ToString("F2", inv)} berth {pool.Berth.Y.ToString("F2", inv)} large {(pool.Large ? 1 : 0)} " +
                   $"open {(pool.Open ? 1 : 0)} stand {pool.Stand.X.ToString("F1", inv)} {pool.Stand.Y.ToString("F2", inv)} " +
                   $"{pool.Stand.Z.ToString("F1", inv)} bed {Map.Height(pool.Module.X, pool.Module.Z).ToString("F1", inv)}; " +
                   $"you: {p.Move.Pos.X.ToString("F1", inv)} {p.Move.Pos.Y.ToString("F2", inv)} {p.Move.Pos.Z.ToString("F1", inv)} " +
                   $"mode {p.Move.Mode} inside {(UnderwaterLab.Inside(Map, p.Move.Pos) ? 1 : 0)} air {p.Oxygen.ToString("F3", inv)} " +
                   $"tank {(Diving.HasTank(p.Inv) ? 1 : 0)}; subs {string.Join(" ", _vehicles.Where(v => v.Def.Type == VehicleType.Submarine).Select(v => $"#{v.Obj.Id}@{v.State.Pos.X.ToString("F0", inv)},{v.State.Pos.Y.ToString("F0", inv)},{v.State.Pos.Z.ToString("F0", inv)}"))}";
        }
        if (what == "kill")
        {
            int killed = 0;
            // A player is killed only if alive, in the match and not the caller. The water surface
            // at the player's x,z must stand more than 0.5 over the seabed, that point must be
            // inside the map, and the seabed point there must test as inside the lab. ToList takes
            // a snapshot first, so Kill does not run while Players is being enumerated.
            foreach (var other in Players.Values.Where(q => q.Alive && q.InMatch && q != p && new Vector3(q.Move.Pos.X, Map.WaterLevel(q.Move.Pos.X, q.Move.Pos.Z), q.Move.Pos.Z) is var w &&
                w.Y - Map.Height(w.X, w.Z) > 0.5f && Map.OutsideDistance(w.X, w.Z) == 0 &&
                UnderwaterLab.Inside(Map, new Vector3(q.Move.Pos.X, Map.Height(q.Move.Pos.X, q.Move.Pos.Z), q.Move.Pos.Z))).ToList())
            { Kill(other, p, 0, DamageType.Suicide, false, "admin"); killed++; }
            return $"{killed} scientists in the lab killed";
        }
        if (what == "sub")
        {
            // An existing submarine is returned where it is. A new one is added at the berth, with
            // the pool's yaw, only when no submarine exists.
            var sub = _vehicles.FirstOrDefault(v => v.Def.Type == VehicleType.Submarine) ?? AddVehicle(VehicleDefs.Get(VehicleType.Submarine), pool.Berth, pool.Yaw);
            return $"submarine {sub.Obj.Id} in the berth at {sub.State.Pos.X.ToString("F1", inv)} {sub.State.Pos.Y.ToString("F1", inv)} {sub.State.Pos.Z.ToString("F1", inv)}";
        }
        if (what == "village")
        {
            var sub = p.Vehicle;
            if (sub is null || sub.Def.Type != VehicleType.Submarine)
                return "the player is not in a submarine";
            // With no match, FirstOrDefault gives a default whose Name is null, which the next
            // check uses.
            var village = FindMonuments("fishing_village").OrderBy(q => Horizontal2(q.Pos - p.Move.Pos)).FirstOrDefault();
            if (village.Name is null)
                return "this map has no fishing village";
            // Rings run from 40 to 160 m in 10 m steps, with 24 bearings 15° apart on each. The
            // first spot with at least 6 m of water wins. For example, dist 40 and step 6 give an
            // angle of π/2, a point 40 m along +Z.
            for (var dist = 40f; dist <= 160f; dist += 10f)
                for (var step = 0; step < 24; step++)
                {
                    var ang = step * MathF.PI * 2f / 24f;
                    var p2 = new Vector3(village.Pos.X + MathF.Cos(ang) * dist, 0, village.Pos.Z + MathF.Sin(ang) * dist);
                    var w = Map.WaterLevel(p2.X, p2.Z);
                    var floor = Map.Height(p2.X, p2.Z);
                    // A water level at or below float.MinValue counts as no water.
                    if (w <= float.MinValue || w - floor < 6f)
                        continue;
                    sub.State.Pos = new Vector3(p2.X, w - 4f, p2.Z);
                    sub.State.Speed = 0;
                    sub.State.Climb = 0;
                    // Obj.Pos is set to match State.Pos, so the object and the vehicle state agree
                    // on the new spot.
                    sub.Obj.Pos = sub.State.Pos;
                    return $"submarine {sub.Obj.Id} put {dist.ToString("F0", inv)} m off {village.Name} at {p2.X.ToString("F1", inv)} {p2.Z.ToString("F1", inv)}, 4 m under the surface";
                }
            return "no deep water near the fishing village";
        }
        if (what == "doors")
        {
            // near holds every MapDoor entity with no distance filter. hand holds only what
            // LabHandDoors returns within 90 of the pool top.
            var near = _entities.Values.Where(e => e.Kind == EntKind.MapDoor).ToList();
            var hand = LabHandDoors(pool.Top, 90f).ToList();
            int opened = 0;
            // Doors are opened only when a[3] is "open", and only those HandReachable accepts.
            // Each opened door gets state 1, its use time in _doorUsed, refreshed colliders and an
            // update mark.
            if (a.Length > 3 && a[3] == "open")
                foreach (var d in hand.Where(HandReachable))
                { d.Net.State = 1; _doorUsed[d.Id] = Time; EntityColliders.Refresh(d.Net, World, Buildings); MarkUpdated(d); opened++; }
            return $"lab doors within 90 m of the pool: {near.Count}; shut {near.Count(e => e.Net.State == 0)}; open {near.Count(e => e.Net.State == 1)}; " +
                   $"by hand {hand.Count}; held {near.Count(e => DoorLocks.Locked(this, e))} (by a card reader / button / wheel); elevator {near.Count(IsElevatorDoor)}; opened {opened}";
        }
        if (what == "door")
        {
            if (p.Vehicle is not null) Dismount(p);
            var dirs = new List<Box>();
            // Doors are tried in Id order, so repeated calls choose the same door. Each offset is
            // halved: 0.8 becomes 0.4 m in front or behind, and 0.7 becomes 0.35 m to a side.
            foreach (var d in LabHandDoors(pool.Top, 90f).OrderBy(d => d.Id))
            {
                var f = new Vector3(MathF.Sin(d.Net.Yaw), 0, MathF.Cos(d.Net.Yaw));
                // side is the facing vector turned 90° in the horizontal plane.
                var side = new Vector3(f.Z, 0, -f.X);
                foreach (var (dir, dist, up) in new[] { (f, 0.8f, 0f), (-f, 0.8f, 0f), (side, 0.7f, 0f), (-side, 0.7f, 0f), (f, 1.2f, 1.6f), (-f, 1.2f, 1.6f) })
                {
                    var step = d.Net.Pos + dir * (dist * 0.5f);
                    // The ground is searched downward from 0.6 m above the door's base.
                    step.Y = World.GroundHeight(step.X, step.Z, 0.3f, d.Net.Pos.Y + 0.6f, dirs);
                    // A spot is rejected if it lies outside the lab, is blocked for standing, or
                    // sits more than 2.2 m above or below the door.
                    if (!UnderwaterLab.Inside(Map, step) || PlayerMovement.StandingBlocked(World, step) || MathF.Abs(step.Y - d.Net.Pos.Y) > 2.2f) continue;
                    // The small lift keeps the player out of the floor. Resetting AirPeakY makes
                    // any fall count from the new spot.
                    step.Y += 0.05f;
                    p.Move.Pos = step;
                    p.Move.Vel = Vector3.Zero;
                    p.Move.Grounded = false;
                    p.Move.AirPeakY = step.Y;
                    p.Move.Mode = MoveMode.Walk;
                    return $"door #{d.Id} {(d.Net.State == 0 ? "shut" : "open")}: {p.Name} in front of it at {step.X.ToString("F1", inv)} {step.Y.ToString("F2", inv)} {step.Z.ToString("F1", inv)}, {Vector3.Distance(d.Net.Pos, pool.Top).ToString("F0", inv)} m from the pool";
                }
            }
            return "no door of the lab that a hand opens";
        }
        if (what == "body")
        {
            string who = p.Name + "'s body";
            // A body is a container named "<player name>'s body". The one horizontally nearest the
            // caller is chosen.
            var d = _entities.Values.Where(e => e.Kind == EntKind.Container && e.Net.Name == who).OrderBy(e => Horizontal2(e.Net.Pos - p.Move.Pos)).FirstOrDefault();
            return d == null
                ? $"no body of {p.Name} ({p.Move.Mode})"
                : $"body #{d.Id} of {p.Name} at {d.Net.Pos.X.ToString("F0", inv)} {d.Net.Pos.Y.ToString("F1", inv)} {d.Net.Pos.Z.ToString("F0", inv)}, " +
                  $"{MathX.Dist2D(d.Net.Pos, p.Move.Pos).ToString("F1", inv)} m from him across, {(p.Move.Pos.Y - d.Net.Pos.Y).ToString("F1", inv)} m under ({p.Move.Mode}, in a vehicle {(p.Vehicle != null ? 1 : 0)}), " +
                  $"{d.Items?.Items.Count() ?? 0} items, {Map.OutsideDistance(d.Net.Pos.X, d.Net.Pos.Z).ToString("F0", inv)} m past the edge";
        }
        if (what == "edge")
        {
            var sub = p.Vehicle;
            if (sub is null || sub.Def.Type != VehicleType.Submarine)
                return "the player is not in a submarine";
            // Without a parsable a[3], the sub goes 3800 past the half-width.
            var over = a.Length > 3 && float.TryParse(a[3], NumberStyles.Float, inv, out var o) ? o : 3800f;
            // The side of the map the pool lies on is tried first, then the opposite sides. If a
            // module coordinate is 0, its Sign is 0, and both axes take the side offset.
            foreach (var dir in new[] { ((float)MathF.Sign(pool.Module.X), 0f), (0f, (float)MathF.Sign(pool.Module.Z)), (-(float)MathF.Sign(pool.Module.X), 0f), (0f, -(float)MathF.Sign(pool.Module.Z)) })
                for (var side = -0.4f; side <= 0.41f; side += 0.1f)
                {
                    var ex = dir.Item1 != 0 ? dir.Item1 * (Map.Half + over) : side * Map.Half * 2;
                    var ez = dir.Item2 != 0 ? dir.Item2 * (Map.Half + over) : side * Map.Half * 2;
                    var w = Map.WaterLevel(ex, ez);
                    var floor = Map.Height(ex, ez);
                    // Open sea past the edge must be at least 8 m deep, against 6 m near the
                    // village.
                    if (w <= float.MinValue || w - floor < 8f)
                        continue;
                    sub.State.Pos = new Vector3(ex, w - 4f, ez);
                    sub.State.Speed = 0;
                    sub.State.Climb = 0;
                    sub.Obj.Pos = sub.State.Pos;
                    return $"submarine {sub.Obj.Id} put {Map.OutsideDistance(ex, ez).ToString("F0", inv)} m past the map's edge at {ex.ToString("F0", inv)} {ez.ToString("F0", inv)}, 4 m under the surface (radiation {GameMap.RadiationDps(Map.OutsideDistance(ex, ez)).ToString("F1", inv)} hp/s)";
                }
            return "no deep sea past the map's edge";
        }
        // Every remaining subcommand moves the caller on foot, so any vehicle is left first.
        if (p.Vehicle is not null)
            Dismount(p);
        // "under" is 2.5 m along +X and 0.5 m below the berth. "floor" takes the first reachable
        // lab floor point and falls back to Stand. Any other word, including "pool", uses Stand.
        var target = what switch
        {
            "under" => pool.Berth + new Vector3(2.5f, -0.5f, 0),
            "floor" => UnderwaterLab.ReachableFloor(Map, World, pool, 70f, 40, 5f).DefaultIfEmpty(pool.Stand).First(),
            _ => pool.Stand
        };
        var after = target;
        after.Y += 0.05f;
        p.Move.Pos = after;
        p.Move.Vel = Vector3.Zero;
        p.Move.Grounded = false;
        p.Move.AirPeakY = after.Y;
        // The mode changes only for in-match players who are walking or swimming. Every other mode
        // is kept.
        if (p.InMatch && p.Move.Mode is MoveMode.Walk or MoveMode.Swim)
        {
            p.Move.Mode = what == "under" ? MoveMode.Swim : MoveMode.Walk;
            p.Move.ChuteCut = false;
        }
        return $"{p.Name} {(what == "under" ? "in the sea under" : what == "floor" ? "on a floor of the lab at" : "beside / on")} the moon pool at {after.X.ToString("F1", inv)} {after.Y.ToString("F2", inv)} {after.Z.ToString("F1", inv)}";
    }

    /// <summary>
    /// UnionWith ignores words already present, so adding them again leaves the sets as they were.
    /// </summary>
    private static void MissionWordsExcavators() { MissionActions.UnionWith(MissionActionsExcavators); MissionConditions.UnionWith(MissionConditionsExcavators); }

    private bool MissionActionExcavators(JsonObject o)
    {
        // Keys are checked in order: scatter, spawn, remove. The first that holds a string is
        // handled. A spawn value other than "submarine" falls through to the remove check. Only
        // scatter and submarine spawn return true.
        if (o["scatter"] is JsonValue sc && sc.TryGetValue<string>(out var scatter)) { MissionScatter(scatter, o); return true; }
        if (o["spawn"] is JsonValue sp && sp.TryGetValue<string>(out var spawn) && spawn == "submarine") { MissionSpawnSubmarine(o); return true; }
        if (o["remove"] is JsonValue rm && rm.TryGetValue<string>(out var remove)) { MissionRemoveExcavators(remove); return false; }
        return false;
    }
}

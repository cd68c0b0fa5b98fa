/*
 * Places mission trains on the map's rail network, drives their scientist crews each tick, and
 * finds clear spots beside satellite dishes for uplink boxes. RailPlace and SpawnMissionTrain pick
 * a track position. SpawnMissionTrain can use AheadOnRails to set a train ahead of another mission
 * rail vehicle, then registers its crew in _mTrainCrew and _mTrains. TrainCrewInput reads that
 * registry on each call to queue driver or gunner inputs until the crew jumps off and becomes
 * chasers. DishSpots searches rings around each dish point and accepts a spot only if UplinkRoom
 * finds clearance there and UplinkUseFrom finds a standing point a player can reach.
 */
using System;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;
using DorviTec.Vehicles;
using LiteNetLib;
using LiteNetLib.Utils;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Returns a rail point whose distance from the base place lies between "min" (default 500) and
    /// "max" (default 900). The base is "rail", else the players' centre, else the origin. Only
    /// lines joined to the line nearest the base are searched.
    /// </summary>
    Vector3? RailPlace(System.Text.Json.Nodes.JsonObject o)
    {
        var rn = Map.RailNet;
        if (rn.Lines.Count == 0) return null;
        var b = PlaceOf(o["rail"]) ?? PlaceOf(new System.Text.Json.Nodes.JsonObject { ["players"] = "centre" }) ?? Vector3.Zero;
        // The max is kept above the min, so min 500 with max 300 gives a band of 500 to 501.
        float tmin = ((float?)o["min"]) ?? 500, tmax = MathF.Max(tmin + 1, ((float?)o["max"]) ?? 900f);
        if (!rn.Nearest(b, out var li, out _)) return null;
        var spots = new List<Vector3>();
        var far = default(Vector3?);
        float fard = 0f;
        foreach (int l in JoinedLines(rn, li))
        {
            var ln = rn.Lines[l];
            // Samples every 20 m, leaving 15 m clear at each end; a 100 m line yields 15, 35, 55
            // and 75.
            for (float d = 15; d < ln.Length - 15; d += 20)
            {
                var p = RailNetwork.Point(ln, d);
                float pd = MathX.Dist2D(p, b);
                // Points within a monument's radius plus 10 m are dropped both as candidates and
                // as the fallback.
                if (Map.Monuments.Any(m => MathX.Dist2D(m.Pos, p) < m.Radius + 10)) continue;
                // The furthest sample still inside the max is kept as the fallback when no sample
                // reaches the min.
                if (pd > fard && pd <= tmax) { fard = pd; far = p; }
                if (pd >= tmin && pd <= tmax) spots.Add(p);
            }
        }
        // The modulo keeps the index below the count even if the scaled random value reaches it.
        var door = spots.Count > 0 ? ((Vector3?)spots[(int)(_mRng.Next() * spots.Count) % spots.Count]) : far;
        if (door is null)
        {
            Log.Warn($"mission {_missionId}: no railway {tmin:F0}-{tmax:F0} m from {b.X:F0},{b.Z:F0}");
            return null;
        }
        if (spots.Count == 0)
            Log.Warn($"mission {_missionId}: no railway {tmin:F0}-{tmax:F0} m from {b.X:F0},{b.Z:F0}: the furthest, {fard:F0} m");
        return door.Value + new Vector3(0, 0.26f, 0);
    }

    bool SpawnMissionTrain(MissionThing t, System.Text.Json.Nodes.JsonObject o)
    {
        var rn = Map.RailNet;
        if (rn.Lines.Count == 0) { Log.Warn("mission " + _missionId + ": the map has no railway for the train " + t.Id); return false; }
        var toward = PlaceOf(o["toward"]);
        int line, sign;
        float at;
        // The "ahead_of" placement is used only when the named thing is a rail vehicle still in
        // _vehicles and on a line; otherwise "at" is used.
        if (o["ahead_of"] is System.Text.Json.Nodes.JsonValue av && _mThings.TryGetValue((string)av, out var at0)
            && at0.Veh is { } q && q.Def?.Class == VehicleClass.Rail && _vehicles.Contains(q) && q.State.RailLine >= 0)
        {
            float by = (float?)o["distance"] ?? 260;
            (line, at, sign) = AheadOnRails(q, by, toward);
        }
        else
        {
            var placeAt = PlaceOf(o["at"]);
            if (placeAt is not { } pa || !rn.Nearest(pa, out line, out at))
            {
                Log.Warn($"mission {_missionId}: the train {t.Id} has no place");
                return false;
            }
            var l0 = rn.Lines[line];
            // If the point 30 m further along the line is further from "toward" than the point 30
            // m back, the train gets sign -1; without "toward" the sign is 1.
            bool asked = toward is { } tw && MathX.Dist2D(RailNetwork.Point(l0, at + 30), tw) > MathX.Dist2D(RailNetwork.Point(l0, at - 30), tw);
            sign = asked ? -1 : 1;
        }
        var tr = AddTrain(VehicleDefs.Get(VehicleType.Workcart), line, at, sign);
        _mVehicles.Add(tr);
        // "fuel" is a fraction of the tank, with negative values clamped to 0; 0.5 with 600 fuel
        // seconds gives 300.
        if ((float?)o["fuel"] is { } fuel) tr.State.FuelLeft = MathF.Max(0, fuel) * tr.Def.FuelSeconds;
        t.Veh = tr;
        // Crew is capped at one driver plus the seat count, matching the seat indices assigned
        // below.
        int crew = Math.Clamp((int?)o["crew"] ?? 0, 0, 1 + tr.Def.Seats.Length);
        if (crew > 0)
        {
            var mt = new MTrain { Id = t.Id, Veh = tr, Quarry = (string)o["ahead_of"]!, SpawnedAt = Time };
            // A crewed train gets 36000 fuel seconds, overriding any "fuel" value.
            tr.State.FuelLeft = 36000;
            for (int i = 0; i < crew; i++)
            {
                var sc = AddScientist(tr.State.Pos, (string)o["kind"] == "heavy", (string)o["gun"], (float?)o["health"] ?? 0, 8, _mRng, false);
                // Only the first scientist, who takes seat index -1, receives the "carry" items.
                if (i == 0 && o["carry"] is System.Text.Json.Nodes.JsonArray ca)
                    foreach (var cj in ca)
                    {
                        var (def, n) = ItemSpec((string)cj!);
                        if (def != null) sc.Inv.Give(new Item(def.Id, n));
                    }
                Seat(sc, tr, i == 0 ? -1 : i - 1);
                t.Npcs.Add(sc);
                mt.Crew.Add(sc);
                _mTrainCrew[sc.Id] = mt;
            }
            _mTrains[t.Id] = mt;
        }
        MissionMarkerOf(t.Id, o, tr.State.Pos);
        Log.Game(string.Create(CultureInfo.InvariantCulture, $"mission {_missionId}: train {t.Id} on line {line} at {at:F0} m ({tr.State.Pos.X:F0},{tr.State.Pos.Y:F1},{tr.State.Pos.Z:F0}){(crew > 0 ? $", {crew} scientists aboard" : "")}"));
        return true;
    }

    (int line, float at, int sign) AheadOnRails(SVehicle lv, float dist, Vector3? toward)
    {
        var rn = Map.RailNet;
        var st = lv.State;
        // The travel direction is the rail direction, flipped while the vehicle reverses faster
        // than 0.1.
        int dir = st.RailDir * (st.Speed < -0.1f ? -1 : 1);
        List<RailNetwork.Leg>? best = null;
        float bestLen = 0f;
        float bestEnd = float.MaxValue;
        Vector3 end = default;
        float len = default;
        // Without "toward", only the current travel direction is routed, for the asked distance,
        // and the longest route wins. With "toward", both directions are routed up to 4000 m, and
        // the route ending nearest the target wins, with the shorter route taking ties within 1 m.
        foreach (int d in new[] { dir, -dir })
        {
            Func<Vector3, float> cost = toward is { } tw ? p => MathX.Dist2D(p, tw) : _ => 0f;
            var legs = rn.Route(st.RailLine, st.RailAt, d, cost, toward.HasValue ? 4000f : dist, out end, out len);
            if (legs == null) continue;
            float score = toward is { } tw2 ? MathX.Dist2D(end, tw2) : -len;
            if (score < bestEnd - 1f || MathF.Abs(score - bestEnd) <= 1f && len < bestLen)
            {
                bestEnd = score;
                best = legs;
                bestLen = len;
            }
            if (!toward.HasValue) break;
        }
        // If no route exists, the train takes the vehicle's own position with its rail direction
        // reversed.
        if (best == null) return (st.RailLine, st.RailAt, -st.RailDir);
        // Short routes place the train at 75% of the route but at least 30 m along it when
        // possible. With a distance of 260 and a 200 m route, this gives max(min(260, 150),
        // min(200, 30)) = 150.
        float ahead = bestLen >= dist + 40f ? dist : MathF.Max(MathF.Min(dist, bestLen * 0.75f), MathF.Min(bestLen, 30f));
        var (li, at, legDir) = rn.Along(best, ahead);
        var ln = rn.Lines[li];
        // On open lines the spot stays 8 m from either end, or at the midpoint of lines shorter
        // than 16 m.
        if (!ln.Closed)
            at = Math.Clamp(at, MathF.Min(8f, ln.Length * 0.5f), MathF.Max(ln.Length - 8f, ln.Length * 0.5f));
        Log.Game(string.Create(CultureInfo.InvariantCulture, $"mission {_missionId}: {ahead:F0} m of track ahead of {lv.Obj.Id} (the way there is {bestLen:F0} m over {best.Count} lines{(toward is { } tn ? $", ending {bestEnd:F0} m from {tn.X:F0},{tn.Z:F0}" : "")})"));
        // The leg direction is negated; under the sign convention of the "at" case, the train
        // faces back along the route.
        return (li, at, -legDir);
    }

    bool TrainCrewInput(Scientist s)
    {
        // A false return means the scientist is not train crew or has left the train; the mapping
        // is dropped so other behaviour takes over.
        if (!_mTrainCrew.TryGetValue(s.P.Id, out var mt)) return false;
        var pl = s.P;
        var veh = mt.Veh;
        if (pl.Vehicle == null || pl.Vehicle != veh || !_vehicles.Contains(veh))
        {
            _mTrainCrew.Remove(pl.Id);
            return false;
        }
        // The goal is the quarry thing's position, else the nearest target found by Quarry, else
        // the train's own position.
        Vector3 goal = (mt.Quarry == null ? null : ThingPos(mt.Quarry)) ?? (Quarry(new Chaser { P = pl })?.Item1 ?? veh.State.Pos);
        float gap = MathX.Dist2D(veh.State.Pos, goal);
        float speed = MathF.Abs(veh.State.Speed);
        if (!mt.Off)
        {
            // Braking is sticky: once a crew member has attacked since the spawn or has died, it
            // never clears.
            if (mt.Crew.Any(c => c.LastAttackTime > mt.SpawnedAt) || mt.Crew.Any(c => !c.Alive))
                mt.Braking = true;
            // SlowSince holds the time the speed first fell below 0.3 and resets to 0 while the
            // train moves.
            mt.SlowSince = speed < 0.3f ? (mt.SlowSince == 0 ? Time : mt.SlowSince) : 0;
            double slow = mt.SlowSince == 0 ? 0 : Time - mt.SlowSince;
            // After a 2 s grace period, the crew leaves if the train has been stopped for 0.8 s
            // within 150 m of the goal (or while braking), for 8 s within 400 m, or for 45 s
            // anywhere.
            if (Time - mt.SpawnedAt > 2
                && (slow > 0.8 && (gap < 150 || mt.Braking) || slow > 8 && gap < 400 || slow > 45))
            {
                mt.Off = true;
                Announce("The scientists are jumping off their train!");
                Log.Game(string.Create(CultureInfo.InvariantCulture, $"mission {_missionId}: the crew of {mt.Id} jumps off {gap:F0} m from their quarry{(mt.RailGap >= 0 ? $" ({mt.RailGap:F0} m by rail)" : "")}, {slow:F1} s stopped{(mt.Braking ? ", shot at" : "")}"));
            }
        }
        // Off is shared by the whole crew, so each member dismounts on its own next call and
        // becomes an attacking chaser.
        if (mt.Off)
        {
            Dismount(pl);
            _mTrainCrew.Remove(pl.Id);
            s.Home = pl.Move.Pos;
            s.WanderTo = pl.Move.Pos;
            s.Run = true;
            s.Ledge = false;
            _mChasers[pl.Id] = new Chaser { P = pl, Attack = true };
            return true;
        }
        var to = goal - pl.Move.Pos;
        // The yaw updates only when the goal is more than 0.5 m away horizontally, avoiding a
        // jittery angle near zero distance.
        float yaw = to.X * to.X + to.Z * to.Z > 0.25f ? MathF.Atan2(-to.X, -to.Z) : pl.Yaw;
        if (veh.Driver == pl)
        {
            // The route is refreshed at most twice a second. Steer is reset, then set for the
            // first branch within 45 m along the route.
            if (Time >= mt.NextRoute)
            {
                mt.NextRoute = Time + 0.5;
                var rn = Map.RailNet;
                Vector3 end = default;
                float len = default;
                var legs = rn.Route(veh.State.RailLine, veh.State.RailAt, veh.State.RailDir, pt => Vector3.Distance(pt, goal), 3000f, out end, out len);
                mt.Steer = 0;
                // RailGap counts only when the route ends within 20 m of the goal; otherwise it is
                // -1 and the straight gap alone is used.
                mt.RailGap = legs != null && Vector3.Distance(end, goal) < 20f ? len : -1f;
                if (legs != null)
                    for (int k = 1; k < legs.Count; k++)
                    {
                        if (legs[k].Dist > 45f) break;
                        if (legs[k].Branch)
                        {
                            mt.Steer = rn.SteerFor(legs[k - 1], legs[k]);
                            break;
                        }
                    }
            }
            float left = mt.RailGap >= 0 ? MathF.Min(gap, mt.RailGap) : gap;
            // The train runs at 0.6 throttle (MoveZ 76) until the nearer of the straight and rail
            // gaps falls under 90 m, or braking starts.
            float throttle = mt.Braking || left < 90f ? 0f : 0.6f;
            pl.Inputs.Enqueue(new InputCmd { Seq = pl.LastSeq + 1, Slot = 0, Yaw = veh.State.Yaw, Pitch = 0, MoveZ = (sbyte)(throttle * 127), MoveX = (sbyte)(mt.Steer * 127) });
        }
        else
        {
            // Riders face the goal; CrewShoot may add firing to the command before it is queued.
            var cmd = new InputCmd { Seq = pl.LastSeq + 1, Slot = 0, Yaw = yaw, Pitch = 0 };
            CrewShoot(s, veh, ref cmd);
            pl.Inputs.Enqueue(cmd);
        }
        return true;
    }

    List<Vector3>? DishSpots((string Name, Vector3 Pos, Quaternion Rot, float Radius, MapMonument Monument, MapPrefab Prefab) mon)
    {
        string path = mon.Prefab?.Path ?? mon.Name ?? "";
        // Monuments whose prefab path or name lacks "satellite" get null, meaning they are not
        // dishes.
        if (!path.Contains("satellite", StringComparison.OrdinalIgnoreCase)) return null;
        var reach = _prefabCol != null
            ? new WalkReach(World, c => WalkReach.OpenSky(World, c), new Vector2(mon.Pos.X, mon.Pos.Z), mon.Radius + 40)
            : null;
        var onDish = new List<Vector3>();
        foreach (var local in DishLocal)
        {
            var cc = mon.Prefab != null
                ? LootSpawns.Place((local, Quaternion.Identity), mon.Prefab.Pos, mon.Rot, mon.Prefab.Scale).Item1
                : mon.Pos + Vector3.Transform(local, mon.Rot);
            Vector3? tgt = null;
            int looked = 0;
            // Rings grow from 3 m to 55 m in 1.5 m steps, with max(12, 2.5 × radius) samples per
            // ring, so 25 samples at 10 m. The search stops at the first accepted spot.
            for (float rr = 3f; rr <= 55f && tgt is null; rr += 1.5f)
                for (int i = Math.Max(12, (int)(rr * 2.5f)), k = 0; k < i && tgt is null; k++)
                {
                    float a = k * MathF.PI * 2 / i;
                    float cx = cc.X + MathF.Cos(a) * rr, cz = cc.Z + MathF.Sin(a) * rr;
                    float h = Map.Height(cx, cz);
                    float g = MathF.Max(h, World.GroundHeight(cx, cz, 0.4f, h + 2, _probe));
                    // A spot is rejected where collider ground lies 1.5 m or more above the
                    // terrain, which places it on a structure, or where the point is off land.
                    if (g - h >= 1.5f || !Map.IsLand(cx, cz)) continue;
                    if (StandSpot(cx, cz, g) is not { } p) continue;
                    // Spots must be at least 3 m (9 squared) from those already chosen for this
                    // dish.
                    if (onDish.Any(q => Vector3.DistanceSquared(q, p) < 9f) || !UplinkRoom(p)) continue;
                    looked++;
                    // When prefab colliders exist, the spot must also be walk-connected and offer
                    // a reachable use point.
                    if (reach != null && (!reach.Connected(p, UplinkReachCap) || UplinkUseFrom(reach, p) is null)) continue;
                    tgt = p;
                }
            if (tgt is null)
                Log.Warn($"mission {_missionId}: no spot a player walks to beside the dish at {cc.X:F0},{cc.Z:F0} ({looked} looked at): its box stands at its foot");
            // When no spot is found, the dish point itself is used so each dish still gets one
            // entry.
            onDish.Add(tgt ?? cc);
        }
        return onDish;
    }

    public bool UplinkRoom(Vector3 p)
    {
        const float R = 1.73f;
        // The clearance checked is a 1.73 m-radius cylinder from 0.08 m to 1.8 m above the point,
        // tested against boxes and then meshes.
        float y0 = p.Y + 0.08f, y1 = p.Y + 0.8f + 1f;
        World.Query(p.X - R, p.Z - R, p.X + R, p.Z + R, _probe);
        foreach (var b0 in _probe)
        {
            var b = b0;
            if (b.Bottom < y1 && b.Top > y0 && ColliderWorld.CircleOverlapsBox(ref b, p.X, p.Z, R)) return false;
        }
        var room = Box.Make(new Vector3(p.X, (y0 + y1) * 0.5f, p.Z), new Vector3(R, (y1 - y0) * 0.5f, R), 0, 0, ColLayer.World);
        if (World.MeshOverlapsBox(ref room, ColLayer.All)) return false;
        for (int k = 0; k < 17; k++)
        {
            // Indices 0–7 form a ring at 0.73 m, indices 8–15 a ring at 1.73 m, and index 16 is
            // the centre, with angles in 45° steps.
            float a = k % 8 * MathF.PI / 4, d = k == 16 ? 0 : k < 8 ? .73f : R;
            float x = p.X + MathF.Cos(a) * d, z = p.Z + MathF.Sin(a) * d;
            if (k < 8 || k == 16)
            {
                // The ground at the centre and at the inner ring must lie within 0.25 m of the
                // point's height.
                if (MathF.Abs(MathF.Max(Map.Height(x, z), World.GroundHeight(x, z, 0.05f, p.Y + 0.5f, _probe)) - p.Y) > 0.25f) return false;
            }
            // All 17 points need open sky for 60 m straight up.
            if (World.Raycast(new Vector3(x, p.Y + .9f, z), Vector3.UnitY, 60f, ColLayer.All, 0, false).Hit) return false;
        }
        return true;
    }

    Vector3? UplinkUseFrom(WalkReach reach, Vector3 p)
    {
        // Tries 24 points in rings at 1.2, 1.6 and 2 m, nearer rings first, each at 45° steps. The
        // ground there must lie within 0.6 m of the box height, and the player must fit, be
        // connected, and reach from eye height to just above the box.
        foreach (float dd in new[] { 1.2f, 1.6f, 2f })
            for (int i = 0; i < 8; i++)
            {
                float a = i * MathF.PI / 4;
                float x = p.X + MathF.Cos(a) * dd, z = p.Z + MathF.Sin(a) * dd;
                float g = World.GroundHeight(x, z, 0.3f, p.Y + 0.6f, _probe);
                if (MathF.Abs(g - p.Y) > 0.6f) continue;
                var sp = new Vector3(x, g, z);
                if (reach.Fits(sp) && reach.Connected(sp, UplinkReachCap) &&
                    PlayerMovement.ReachClear(World, sp + new Vector3(0, 1.62f + 0, 0), p + new Vector3(0, 0.3f, 0), 3.2f, 0, 1f, 0, 1.4f))
                    return sp;
            }
        return null;
    }
}

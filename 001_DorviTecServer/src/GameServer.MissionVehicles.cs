/*
 * Runs the vehicle side of missions: NPC chasers that hunt a quarry by vehicle or on foot, random
 * placement of spots around a centre, monument snowmobile points, vehicle mission conditions and
 * an "arctic" admin command. ChaserInput is the per-scientist step. It reads and writes the chaser
 * record in _mChasers and the scientist's wander fields, and it either enqueues a driving input or
 * teleports, seats or dismounts the NPC. ChaserBlocked and RingSpot support that step, and
 * AdminArctic and the placement code also use RingSpot. All random sampling draws from _mRng, and
 * every timer compares against the shared Time clock in seconds.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Building;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Returns true when it has decided this tick's behaviour and false to leave the scientist to
    /// its usual logic. It tries, in order: no quarry, a far-away teleport, driving, walking back
    /// to its own vehicle, then the on-foot attack.
    /// </summary>
    private bool ChaserInput(Scientist s)
    {
        if (!_mChasers.TryGetValue(s.P.Id, out var chaser)) return false;
        ServerPlayer npc = s.P;
        // Without a quarry, a driving chaser still gets an input with no move values, so throttle
        // and steering stay at zero. A walker falls through.
        if (Quarry(chaser) is not { } quarry)
        {
            if (npc.Move.Mode == MoveMode.Driving)
            {
                npc.Inputs.Enqueue(new InputCmd { Seq = npc.LastSeq + 1, Yaw = npc.Yaw });
                return true;
            }
            return false;
        }
        var (preyPos, preyVel, prey) = quarry;
        float dist = MathX.Dist2D(npc.Move.Pos, preyPos);
        // FarSince holds when the chaser first got more than 230 m away in 2D. It returns to 0
        // once the chaser is back in range, so 0 means "not far".
        chaser.FarSince = dist > 230f ? (chaser.FarSince == 0 ? Time : chaser.FarSince) : 0;
        // After more than 8 s out of range, the chaser moves to a spot 90–130 m from the prey. If
        // RingSpot finds nothing, FarSince stays set and the move is retried on the next tick.
        if (chaser.FarSince != 0 && Time - chaser.FarSince > 8 && RingSpot(preyPos, 90f, 130f) is { } spot)
        {
            chaser.FarSince = 0;
            if (npc.Vehicle != null) Dismount(npc);
            // The chaser's own vehicle comes along only if it still exists and has no driver. It
            // is faced at the prey with the same Atan2(-x, -z) yaw used for steering, stopped, and
            // its Obj position is kept equal to its state.
            if (chaser.Veh != null && _vehicles.Contains(chaser.Veh) && chaser.Veh.Driver == null)
            {
                Vector3 toPrey = preyPos - spot;
                chaser.Veh.State.Pos = spot;
                chaser.Veh.State.Yaw = MathF.Atan2(-toPrey.X, -toPrey.Z);
                chaser.Veh.State.Speed = 0;
                chaser.Veh.Obj.Pos = spot;
                Seat(npc, chaser.Veh, -1);
            }
            else npc.Move = new MoveState { Mode = MoveMode.Walk, Pos = spot, Grounded = true };
            // Home moves with the chaser so later wandering centres on the new spot.
            s.Home = spot;
            return true;
        }
        if (npc.Move.Mode == MoveMode.Driving && npc.Vehicle is { } veh && veh.Driver == npc)
        {
            float preySpeed = preyVel.Length();
            // Dismount when within 12 m, within 28 m of prey moving under 3 m/s, within 45 m of
            // slow prey while avoiding (Side != 0), or after 3 stuck episodes. && binds tighter
            // than ||, which gives this grouping. The 1 s after MountedAt stops a freshly seated
            // chaser from leaving at once.
            if ((dist < 12f || dist < 28f && preySpeed < 3f || dist < 45f && preySpeed < 3f && chaser.Side != 0 || chaser.Stuck >= 3)
                && Time - veh.MountedAt > 1)
            {
                Dismount(npc);
                // OffAt starts the 3 s wait before the walk-back-and-remount branch may run.
                chaser.OffAt = Time;
                chaser.Stuck = 0;
                s.Home = npc.Move.Pos;
                s.WanderTo = npc.Move.Pos;
                s.Patrol = 8f;
                return true;
            }
            VehicleState st = veh.State;
            Vector3 fwd = MathX.FlatForward(st.Yaw);
            // Leads the prey by its velocity times min(1.5, dist/25) seconds, e.g. 0.4 s at 10 m,
            // capped at 1.5 s from 37.5 m on.
            Vector3 aim = preyPos + preyVel * MathF.Min(1.5f, dist / 25f) - st.Pos;
            // off is the wrapped heading error. Steering gain 2.2 reaches full lock at about 0.45
            // rad, and past 1.3 rad throttle halves.
            float off = MathX.WrapAngle(MathF.Atan2(-aim.X, -aim.Z) - st.Yaw);
            float steer = Math.Clamp(-off * 2.2f, -1f, 1f);
            float throttle = MathF.Abs(off) > 1.3f ? 0.5f : 1f;
            // Probes run at most every 0.2 s, looking 7 m plus 1.3 m per m/s (20 m at 10 m/s).
            // Side is 0 if ahead is clear, 1 if yaw+0.6 is clear, -1 if yaw-0.6 is clear, 2 if all
            // three are blocked.
            if (Time > chaser.NextLook)
            {
                chaser.NextLook = Time + 0.2;
                float look = 7f + MathF.Abs(st.Speed) * 1.3f;
                chaser.Side = !ChaserBlocked(st.Pos, fwd, look) ? 0f
                    : !ChaserBlocked(st.Pos, MathX.FlatForward(st.Yaw + 0.6f), look) ? 1f
                    : !ChaserBlocked(st.Pos, MathX.FlatForward(st.Yaw - 0.6f), look) ? -1f : 2f;
            }
            if (chaser.Side != 0)
            {
                // Negative steer turns toward larger yaw, as the gain above shows, so Side 1
                // steers into the clear yaw+0.6 direction. Side 2 brakes at -1 above 3 m/s, and
                // otherwise every avoid coasts above 7 m/s and uses 0.6 below.
                steer = chaser.Side < 0 ? 1f : -1f;
                throttle = chaser.Side > 1.5f && MathF.Abs(st.Speed) > 3f ? -1f : MathF.Abs(st.Speed) > 7f ? 0f : 0.6f;
            }
            // Near the prey, throttle is cut above 9 m/s so the vehicle arrives coasting.
            if (dist < 30f && MathF.Abs(st.Speed) > 9f) throttle = 0;
            // "Blocked" means wanting to go forward while below 0.5 m/s. After 1.2 s of that, a
            // 1.3 s reverse starts and Stuck grows, and 3 reverses trigger the dismount above.
            bool blocked = throttle > 0 && MathF.Abs(st.Speed) < 0.5f;
            chaser.BlockedSince = blocked ? (chaser.BlockedSince == 0 ? Time : chaser.BlockedSince) : 0;
            if (chaser.BlockedSince != 0 && Time - chaser.BlockedSince > 1.2 && Time > chaser.ReverseUntil)
            {
                chaser.ReverseUntil = Time + 1.3;
                chaser.BlockedSince = 0;
                chaser.Stuck++;
            }
            if (Time < chaser.ReverseUntil)
            {
                throttle = -1f;
                // Reverse steering is picked from the parity of the NPC id, so each chaser always
                // backs out to the same side.
                steer = (npc.Id & 1) == 0 ? 1f : -1f;
            }
            else if (MathF.Abs(st.Speed) > 6f) chaser.Stuck = 0;
            // The command takes the next sequence number. Axes scale to sbyte, e.g. throttle 0.6
            // gives 76 and -1 gives -127.
            npc.Inputs.Enqueue(new InputCmd
            {
                Seq = npc.LastSeq + 1, Slot = 0, Yaw = st.Yaw, Pitch = 0,
                MoveZ = (sbyte)(throttle * 127f), MoveX = (sbyte)(steer * 127f),
            });
            return true;
        }
        // Walking back to its own vehicle needs the prey beyond 45 m, 3 s since dismounting, and
        // the vehicle still present and empty.
        if (chaser.Veh != null && _vehicles.Contains(chaser.Veh) && chaser.Veh.Driver == null && dist > 45f
            && Time - chaser.OffAt > 3 && npc.Move.Mode == MoveMode.Walk)
        {
            float toSled = MathX.Dist2D(npc.Move.Pos, chaser.Veh.State.Pos);
            // Within 3.5 m the NPC mounts. Within 60 m it wanders toward the vehicle with a 2 m
            // patrol for 2 s, walking there only with no current target. Farther off, it falls
            // through to the attack.
            if (toSled < 3.5f)
            {
                Seat(npc, chaser.Veh, -1);
                chaser.Stuck = 0;
                return true;
            }
            if (toSled < 60f)
            {
                s.Home = chaser.Veh.State.Pos;
                s.WanderTo = chaser.Veh.State.Pos;
                s.Patrol = 2f;
                s.WanderUntil = Time + 2;
                return s.Target == 0 && ChaserWalk(s, chaser.Veh.State.Pos);
            }
        }
        if (chaser.Attack)
        {
            s.Home = preyPos;
            s.Patrol = 10f;
            // Sight is tested only within s.Sight, from the NPC's eye height to 1.3 m above the
            // prey's feet.
            bool seen = dist < s.Sight && World.LineOfSight(
                npc.Move.Pos + new Vector3(0, MoveParams.EyeOf(ref npc.Move), 0),
                prey.Move.Pos + new Vector3(0, 1.3f, 0), 0);
            // The progress timer resets when the chaser closes 3 m on its best distance or sees
            // the prey. Seeing sets Nearest to MaxValue, so the next tick records a fresh
            // distance.
            if (dist < chaser.Nearest - 3f || seen || chaser.NearerAt == 0)
            {
                chaser.Nearest = seen ? float.MaxValue : dist;
                chaser.NearerAt = Time;
            }
            else if (Time - chaser.NearerAt > 10 && dist > 25f && npc.Move.Mode == MoveMode.Walk
                && RingSpot(preyPos, 20f, MathF.Min(45f, dist)) is { } closer)
            {
                npc.Move = new MoveState { Mode = MoveMode.Walk, Pos = closer, Grounded = true };
                s.WanderTo = closer;
                chaser.Nearest = float.MaxValue;
                chaser.NearerAt = Time;
                return true;
            }
            // It walks straight at the prey only when it has no target, is beyond 6 m and cannot
            // see the prey. Otherwise false hands combat to the usual logic.
            if (s.Target == 0 && dist > 6f && !seen) return ChaserWalk(s, preyPos);
        }
        return false;
    }

    /// <summary>
    /// True when a ray 0.7 m up hits something other than terrain within look. Otherwise ground is
    /// sampled every 3 m (at 3 and 6 for look 7): water over 1.04 m deep, a rise over 2.4 m from
    /// the last sample (first from pos.Y), or a surface 0.35 m above the terrain there each block.
    /// </summary>
    private bool ChaserBlocked(Vector3 pos, Vector3 dir, float look)
    {
        RayHit hit = World.Raycast(pos + new Vector3(0, 0.7f, 0), dir, look, ColLayer.All, 0, false);
        if (hit.Hit && !hit.Terrain) return true;
        float lastY = pos.Y;
        for (float t = 3f; t <= look; t += 3f)
        {
            float x = pos.X + dir.X * t, z = pos.Z + dir.Z * t;
            float ground = Map.Height(x, z);
            float water = Map.WaterLevel(x, z);
            // float.MinValue from WaterLevel is treated as "no water here".
            if (water > float.MinValue && water - ground > 1.04f) return true;
            if (ground - lastY > 2.4f) return true;
            if (World.GroundHeight(x, z, 0.8f, ground + 3f, _probe) - ground > 0.35f) return true;
            lastY = ground;
        }
        return false;
    }

    /// <summary>
    /// Makes up to 60 samples in the annulus and returns the first OpenGround point. Failing that,
    /// it returns the first bare point not within 1.2 m of a prefab, or null. Radius is uniform, so
    /// samples lean toward the inner edge per unit area.
    /// </summary>
    private Vector3? RingSpot(Vector3 centre, float min, float max)
    {
        Vector3? fallback = null;
        for (int i = 0; i < 60; i++)
        {
            float ang = _mRng.Next() * MathF.Tau;
            float r = min + (max - min) * _mRng.Next();
            float x = centre.X + MathF.Cos(ang) * r, z = centre.Z + MathF.Sin(ang) * r;
            if (OpenGround(x, z, out Vector3 open)) return open;
            if (fallback == null && BareGround(x, z, out float y) && !InPrefab(new Vector3(x, y, z), 1.2f))
                fallback = new Vector3(x, y, z);
        }
        return fallback;
    }

    /// <summary>
    /// Returns null without "random_land". The centre is "from", then the players' centre, then the
    /// origin. Defaults are 300–700 m, and max is at least min+1.
    /// </summary>
    private Vector3? PlaceMore(JsonObject o)
    {
        if (o["random_land"] is not JsonObject land) return null;
        Vector3 from = PlaceOf(land["from"], false) ?? PlaceOf(new JsonObject { ["players"] = "centre" }, false) ?? Vector3.Zero;
        float min = (float?)land["min"] ?? 300f;
        float max = MathF.Max(min + 1f, (float?)land["max"] ?? 700f);
        Vector3? any = null;
        // Up to 3 passes of 160 samples skip closed ground and points within 15 m of a monument's
        // radius. A point is returned at once if the straight line from the centre stays on land,
        // checked every ~12 m (r=300 gives 25 steps, k=1..24).
        for (int pass = 0; pass < 3; pass++)
        {
            for (int i = 0; i < 160; i++)
            {
                float ang = _mRng.Next() * MathF.Tau;
                float r = min + (max - min) * _mRng.Next();
                float x = from.X + MathF.Cos(ang) * r, z = from.Z + MathF.Sin(ang) * r;
                if (!OpenGround(x, z, out Vector3 p) || Map.Monuments.Any(m => MathX.Dist2D(m.Pos, p) < m.Radius + 15f)) continue;
                any ??= p;
                int steps = Math.Max(2, (int)(r / 12f));
                bool water = false;
                for (int k = 1; k < steps && !water; k++)
                {
                    float f = (float)k / steps;
                    if (!Map.IsLand(from.X + (x - from.X) * f, from.Z + (z - from.Z) * f)) water = true;
                }
                if (!water) return p;
            }
            // The first open point is kept as a fallback. Only a pass with no open point at all
            // shrinks min by 0.6 (300, 180, 108) while max stays.
            if (any != null) break;
            min *= 0.6f;
        }
        // The warning shows the shrunken min.
        if (any == null) Log.Warn($"mission {_missionId}: no open ground {min:F0}-{max:F0} m from {from.X:F0},{from.Z:F0}");
        return any;
    }

    /// <summary>
    /// Reads [min, max] from the ring. Fewer than two entries give null, and max is raised to at
    /// least min+1.
    /// </summary>
    private Vector3? PlaceRing(Vector3 centre, JsonArray ring)
    {
        if (ring.Count < 2) return null;
        return RingSpot(centre, (float)ring[0]!, MathF.Max((float)ring[0]! + 1f, (float)ring[1]!));
    }

    private (Vector3, float)? MonumentPointMore((string, Vector3, Quaternion, float, MapMonument, MapPrefab) mon, string point)
    {
        // "snowmobile" maps the first hangar snowmobile slot through the prefab's position,
        // rotation and scale, then snaps to ground found within 1.2 m. Other names go to rail
        // points, then junk points.
        if (point == "snowmobile" && mon.Item6 != null)
        {
            Quaternion rot = MonumentEntities.UnityEuler(mon.Item6.Euler);
            var (pos, yaw) = LootSpawns.Place((HangarSnowmobiles[0], HangarFacing), mon.Item6.Pos, rot, mon.Item6.Scale);
            float ground = World.GroundHeight(pos.X, pos.Z, 0.5f, pos.Y + 0.8f, _probe);
            if (MathF.Abs(ground - pos.Y) < 1.2f) pos.Y = ground;
            return (pos, yaw);
        }
        return RailPoint(mon, point) ?? JunkPoint(mon, point);
    }

    private static void MissionWordsVehicles()
    {
        MissionConditions.UnionWith(MissionConditionsVehicles);
    }

    /// <summary>
    /// Null means the object holds no vehicle condition. For "vehicle", a named mission thing's
    /// vehicle is used, else every vehicle of that type. The first one still in _vehicles that
    /// meets every given filter gives true: driven by a non-NPC, parked below 0.5 m/s, within
    /// radius (default 20) of "at", beyond radius (default PlaceRadius) of "outside".
    /// </summary>
    private bool? MissionTestVehicles(JsonObject o)
    {
        if (o["vehicle"] is JsonValue vehicle)
        {
            string name = (string)vehicle!;
            IEnumerable<SVehicle> candidates;
            if (_mThings.TryGetValue(name, out var thing) && thing.Veh != null) candidates = [thing.Veh];
            else if (VehicleTypeOf(name) is { } type) candidates = _vehicles.Where(v => v.Def.Type == type);
            else return null;
            foreach (SVehicle v in candidates)
            {
                if (!_vehicles.Contains(v)) continue;
                if ((bool?)o["driven"] == true && (v.Driver == null || v.Driver.Npc)) continue;
                if ((bool?)o["parked"] == true && MathF.Abs(v.State.Speed) > 0.5f) continue;
                if (o["at"] != null)
                {
                    if (PlaceOf(o["at"], false) is not { } at
                        || MathX.Dist2D(v.State.Pos, at) > ((float?)o["radius"] ?? 20f)) continue;
                }
                if (o["outside"] != null)
                {
                    if (PlaceOf(o["outside"], false) is not { } outside
                        || MathX.Dist2D(v.State.Pos, outside) <= ((float?)o["radius"] ?? PlaceRadius(o["outside"]))) continue;
                }
                return true;
            }
            return false;
        }
        // True when any living mission player drives the named thing's vehicle, or, without such a
        // thing, any vehicle of the named type.
        if (o["driving"] is JsonValue driving)
        {
            string name = (string)driving!;
            VehicleType? type = VehicleTypeOf(name);
            _mThings.TryGetValue(name, out var thing);
            foreach (ServerPlayer p in MissionPlayers())
            {
                if (!p.Alive || p.Vehicle is not { } veh || veh.Driver != p) continue;
                if (thing?.Veh != null ? veh == thing.Veh : type != null && veh.Def.Type == type) return true;
            }
            return false;
        }
        if (o["lifted"] == null && o["shredded"] == null) return null;
        return JunkTest(o);
    }

    private void AdminArctic(string[] args, Action<string> reply)
    {
        // args[1] is the player and args[2] the subcommand, defaulting to status. Without a found
        // player, only usage is shown.
        ServerPlayer? p = args.Length > 1 ? Find(args[1]) : null;
        string cmd = args.Length > 2 ? args[2] : "status";
        if (p == null)
        {
            reply("arctic <player> door [n] | open | sled | chase [count] | clear | buyer | status");
            return;
        }
        // Garage doors are map doors whose name contains "arctic.garage" in any case, ordered by
        // id so an index stays stable.
        List<SEntity> doors = _entities.Values
            .Where(e => e.Kind == EntKind.MapDoor && (e.Net.Name ?? "").Contains("arctic.garage", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Id)
            .ToList();
        var spots = HangarSpots("arctic_research");
        CultureInfo inv = CultureInfo.InvariantCulture;
        switch (cmd)
        {
            case "door":
            {
                // A missing or non-numeric index gives 0, and out-of-range values clamp to the
                // first or last door.
                int n = args.Length > 3 && int.TryParse(args[3], out int i) ? i : 0;
                if (doors.Count == 0)
                {
                    reply("this map has no arctic garage door (no Arctic Research Base, or no collision file)");
                    return;
                }
                SEntity door = doors[Math.Clamp(n, 0, doors.Count - 1)];
                // Takes the card-type IO node nearest the door. If it is within 8 m, the player
                // stands 1.6 m opposite the reader's facing from its use point, else at the door,
                // then 0.2 m above terrain and ungrounded.
                IoNode? reader = _ioEnts
                    .Where(kv => kv.Key.Kind == IoKind.Card)
                    .OrderBy(kv => Vector3.DistanceSquared(kv.Value.Net.Pos, door.Net.Pos))
                    .Select(kv => kv.Key)
                    .FirstOrDefault();
                Vector3 at = door.Net.Pos;
                if (reader != null && Vector3.Distance(reader.Pos, door.Net.Pos) < 8f)
                    at = reader.UseAt + new Vector3(-MathF.Sin(reader.Yaw), 0, -MathF.Cos(reader.Yaw)) * 1.6f;
                at.Y = Map.Height(at.X, at.Z) + 0.2f;
                if (p.Vehicle != null) Dismount(p);
                p.Move = new MoveState { Mode = MoveMode.Walk, Pos = at, Grounded = false, AirPeakY = at.Y };
                ItemDef? card = ItemDefs.Get("keycard_blue");
                // A blue keycard is given only when none is held.
                if (card != null && p.Inv.Count(card.Id) == 0) p.Inv.Give(new Item(card.Id, 1, 0));
                reply($"{p.Name} at the card reader of garage door {doors.IndexOf(door)} ({PosText(at, inv)}), with a blue key card: hold it and press F on the reader");
                return;
            }
            case "open":
            {
                foreach (SEntity door in doors)
                {
                    // State 1 opens each door. Colliders are refreshed and the entity is marked
                    // updated so the change spreads.
                    door.Net.State = 1;
                    _doorUsed[door.Id] = Time;
                    EntityColliders.Refresh(door.Net, World, Buildings);
                    MarkUpdated(door);
                }
                reply($"{doors.Count} garage doors open");
                return;
            }
            case "sled":
            {
                // Prefers a vehicle in a hangar spot, else the nearest snowmobile without a
                // driver.
                SVehicle? sled = _vehicles.Where(x => InHangar(x, spots)).FirstOrDefault()
                    ?? _vehicles.Where(x => x.Def.Type == VehicleType.Snowmobile && x.Driver == null)
                        .OrderBy(x => SledDistance(x, p))
                        .FirstOrDefault();
                if (sled == null)
                {
                    reply("no free snowmobile");
                    return;
                }
                if (p.Vehicle != null) Dismount(p);
                // Tops up with 50 low grade only when that item id is known and fewer than 20 are
                // held.
                if (_lowGrade != 0 && p.Inv.Count(_lowGrade) < 20) p.Inv.Give(new Item(_lowGrade, 50, 0));
                Seat(p, sled, -1);
                reply($"{p.Name} on the snowmobile {sled.Obj.Id} at {PosText(sled.State.Pos, inv)} (with low grade fuel)");
                return;
            }
            case "chase":
            {
                // Count is 1–8 (default 4), each scientist 60–100 m away. Failed RingSpot tries
                // are skipped, so made can be below count.
                int count = args.Length > 3 && int.TryParse(args[3], out int n) ? Math.Clamp(n, 1, 8) : 4;
                int made = 0;
                for (int i = 0; i < count; i++)
                {
                    if (RingSpot(p.Move.Pos, 60f, 100f) is not { } spot) continue;
                    ServerPlayer sci = AddScientist(spot, false, null, 0f, 8f, _rng, false);
                    MissionNpcOptions(null, new JsonObject { ["ride"] = "snowmobile", ["attack"] = true }, sci);
                    made++;
                }
                reply($"{made} scientists on snowmobiles are after {p.Name}");
                return;
            }
            case "clear":
            {
                if (p.Vehicle is not { } veh || veh.Driver != p)
                {
                    reply("not driving");
                    return;
                }
                Vector3? open = null;
                // Up to 40 tries at 40–160 m, kept only on open ground at least 50 m beyond every
                // monument radius.
                for (int i = 0; i < 40 && open == null; i++)
                {
                    if (RingSpot(p.Move.Pos, 40f, 160f) is { } q && OpenGround(q.X, q.Z, out _)
                        && !Map.Monuments.Any(m => MathX.Dist2D(m.Pos, q) < m.Radius + 50f))
                        open = q;
                }
                if (open is not { } at)
                {
                    reply("no open ground near");
                    return;
                }
                veh.State.Pos = at;
                veh.State.Speed = 0;
                veh.Obj.Pos = at;
                reply($"{p.Name}'s {veh.Def.Name} on open ground at {PosText(at, inv)}");
                return;
            }
            case "buyer":
            {
                if (!_mThings.TryGetValue("buyer", out var buyer) || buyer.Npcs.Count == 0)
                {
                    reply("the mission has no buyer (yet)");
                    return;
                }
                // Places the player 4 m along +X and 0.3 m above the first buyer NPC. A driven
                // vehicle is set on the terrain there, and otherwise the player is dropped on
                // foot.
                Vector3 beside = buyer.Npcs[0].Move.Pos + new Vector3(4f, 0.3f, 0f);
                if (p.Vehicle is { } ride && ride.Driver == p)
                {
                    ride.State.Pos = new Vector3(beside.X, Map.Height(beside.X, beside.Z), beside.Z);
                    ride.State.Speed = 0;
                }
                else p.Move = new MoveState { Mode = MoveMode.Walk, Pos = beside, Grounded = false, AirPeakY = beside.Y };
                reply(p.Name + " beside the buyer at " + PosText(beside, inv));
                return;
            }
            default:
                // Status lists garage doors, hangar spots, every snowmobile and how many live
                // chasers are alive and riding.
                reply($"garage doors: {string.Join("; ", doors.Select(e => DoorText(e, inv)))}"
                    + $" | snowmobile places: {string.Join("; ", spots.Select(sp => SpotText(sp, inv)))}"
                    + $" | snowmobiles: {string.Join("; ", _vehicles.Where(x => x.Def.Type == VehicleType.Snowmobile).Select(x => SledText(x, inv)))}"
                    + $" | chasers: {_mChasers.Values.Count(c => c.P.Alive)} alive, {_mChasers.Values.Count(c => c.P.Alive && c.P.Move.Mode == MoveMode.Driving)} riding");
                return;
        }
    }
}

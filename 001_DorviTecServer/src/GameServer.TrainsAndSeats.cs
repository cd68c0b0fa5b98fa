using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>A moving train hits what stands in front of it: players on foot,
    /// animals, scientists and other vehicles. Checked every fourth tick.</summary>
    void TrainRam(SVehicle v, ServerPlayer driver)
    {
        // Damage scales with the train's speed.
        float spd = MathF.Abs(v.State.Speed);
        // Speed is in m/s. For example, 20 m/s gives 180 damage per checking tick to those on
        // foot.
        if (spd < 1.5f || Tick % 4 != 0)
            return; // too slow, or not a checking tick
        // The contact point sits just ahead of the front, in the direction of travel.
        Vector3 fwd = MathX.FlatForward(v.State.Yaw) * MathF.Sign(v.State.Speed);
        // The contact point lies half a train length plus 0.5 m ahead of the centre and 1 m up.
        Vector3 contact = v.State.Pos + fwd * (v.Def.HalfLength + 0.5f) + new Vector3(0, 1.0f, 0);
        float dmg = spd * 9f;

        // Players on foot in front of the train.
        foreach (ServerPlayer q in Players.Values)
        {
            if (q == driver || q.Vehicle == v || !q.Alive)
                continue;
            if (q.Move.Mode is not MoveMode.Walk)
                continue;
            if (v.Passengers.Contains(q))
                continue;
            // Measured from the player's middle, 0.9 m above the feet. A hit needs -0.6 to 1.6 m
            // along the track, within the train radius + 0.3 m sideways, and within 2.2 m
            // vertically.
            var rel = q.Move.Pos + new Vector3(0, 0.9f, 0) - contact;
            float along = Vector3.Dot(rel, fwd);
            var perp = rel - fwd * along;
            perp.Y = 0f;
            if (along < -0.6f || along > 1.6f)
                continue;
            if (perp.Length() > v.Def.Radius + 0.3f)
                continue;
            if (MathF.Abs(rel.Y) > 2.2f)
                continue;
            // Standing on top of the train.
            if (q.Move.Pos.Y > v.State.Pos.Y + 0.9f &&
                VehicleDefs.DistanceTo(v.State.Pos, v.State.Yaw, v.Def, q.Move.Pos) < 0.1f)
                continue;
            ApplyDamage(q, dmg, driver, 0, DamageType.Fall, false, fwd);
            // The knockback is 80% of train speed forward plus 3 m/s up. For example, 20 m/s gives
            // 16 m/s forward.
            q.Move.Vel += fwd * spd * 0.8f + new Vector3(0, 3f, 0);
        }

        // Animals in the way.
        ExplodeAnimals(contact, dmg, v.Def.Radius + 1.2f, driver);

        // Scientists, bears and dogs within reach of the front.
        foreach (SEntity ent in EntitiesNear(contact, 3.5f).ToList())
        {
            if (ent.Net.World || _entities.ContainsKey(ent.Id) == false) continue;
            if (ClosestDistance(ent, contact) > v.Def.Radius + 0.4f) continue;
            // Only scientists whose Sub is 0 are hit here. Bears take six times and dogs three
            // times the base damage.
            if (ent.Kind == EntKind.Container && ent.Net.Sub == 0) { DamageEntity(ent, dmg * 2f, driver, contact); continue; }
            if (ent.Kind == EntKind.Deployable) { DamageEntity(ent, dmg * 6f, driver, contact); continue; }
            if (ent.Kind == EntKind.Building) { DamageEntity(ent, dmg * 3f, driver, contact); }
        }

        // Other vehicles, trains excepted, are shoved aside and stopped.
        foreach (var o in _vehicles)
        {
            if (o == v || o.Def.Class == VehicleClass.Rail)
                continue;
            if (Vector3.Distance(o.State.Pos, contact) > (o.Def.Radius + v.Def.Radius) + 0.6f)
                continue;
            // A hit vehicle is moved as far as the train travels in four 1/30 s steps, plus 10%,
            // and 0.25 m sideways. For example, 15 m/s gives 2.2 m.
            o.State.Pos += fwd * spd * (1f / 30f) * 4f * 1.1f +
                           new Vector3(-fwd.Z, 0, fwd.X) * 0.25f;
            o.State.Speed = 0f;
            // NextCrashHurt limits how often crash damage applies. Vehicles with no health are
            // only moved.
            if (o.Def.MaxHealth > 0 && Time >= o.NextCrashHurt)
                CrashHurt(o, spd * 1.5f);
        }
    }

    /// <summary>Puts a train on a rail line at a distance along it, heading in the given direction.</summary>
    SVehicle AddTrain(VehicleDef d, int line, float at, int dir)
    {
        // The vehicle is created at the origin with yaw 0 because the real placement comes from
        // the rail line.
        var v = AddVehicle(d, Vector3.Zero, 0f);
        // AddVehicle puts the train at the origin; PlaceOnRails sets the real position, which the
        // world object then copies.
        VehicleDefs.PlaceOnRails(ref v.State, Map.RailNet, line, at, dir);
        v.Obj.Pos = v.State.Pos;
        return v;
    }

    /// <summary>Server console: puts a train on the rail line nearest a spot, heading
    /// the way the yaw points along the line. Null when there is no line.</summary>
    string? PlaceTrainNear(Vector3 pos, float yaw)
    {
        var net = Map.RailNet;
        if (net.Nearest(pos, out var line, out var at) == false) return null;
        float facing = Vector3.Dot(RailNetwork.Tangent(net.Lines[line], at, 3f),
            MathX.FlatForward(yaw));
        // The train heads along the line's tangent if the yaw points within 90 degrees of it,
        // otherwise the opposite way.
        int dir = facing >= 0 ? +1 : -1;
        var t = AddTrain(VehicleDefs.Get(VehicleType.Workcart), line, at, dir);
        return $"Train placed on line {line} at {at:F0} m: " +
               $"{t.State.Pos.X:F1},{t.State.Pos.Y:F1},{t.State.Pos.Z:F1}";
    }

    /// <summary>Finds the nearest train just ahead of a moving one: an undriven one is
    /// pushed along, a driven one stops the mover.</summary>
    void BlockTrainsAhead(SVehicle v)
    {
        if (v.State.Speed == 0) return;
        int ahead = MathF.Sign(v.State.Speed);
        Vector3 wantFwd = MathX.FlatForward(v.State.Yaw) * ahead;
        SVehicle? blocker = null; float best = float.MaxValue;
        foreach (var o in _vehicles)
        {
            if (o == v || o.Def.Class != VehicleClass.Rail) continue;
            // Multiplying by the travel sign makes reach positive only for trains on the side the
            // mover is heading.
            float reach = TrainCollision.Along(ref v.State, v.Def, ref o.State, o.Def) * ahead;
            if (float.IsNaN(reach) || reach <= 0) continue;
            // Only trains within 2 m past touching distance count. For example, Touch 12 allows a
            // reach up to 14 m.
            if (reach > TrainCollision.Touch(v.Def, o.Def) + 0.4f + 1.6f) continue;
            if (reach < best) { best = reach; blocker = o; }
        }
        if (blocker == null) return;
        if (blocker.Driver == null)
            blocker.State.Speed = TrainCollision.Pushed(ref blocker.State, v.State.Speed, wantFwd);
        else
            v.State.Speed = 0f; // a driven train ahead stops this one
    }

    /// <summary>The check after one train's move: did it run into another train? An
    /// undriven one is pushed along (at most six deep); otherwise the mover goes back
    /// to its state before the move and stops. Returns true if the stop was a hard one.</summary>
    bool TrainsCollide(SVehicle v, in VehicleState before, int depth = 0)
    {
        foreach (var o in _vehicles)
        {
            if (o == v || o.Def.Class != VehicleClass.Rail) continue;
            if (TrainCollision.RanInto(before, v.State, v.Def, o.State, o.Def) == false) continue;
            // Undriven trains are shoved out of the way instead of stopping the mover. PushTrain
            // calls back into this method with depth + 1, so a chain of parked trains can be
            // pushed at most six deep before the mover stops.
            bool shunted = o.Driver == null && depth < 6 && PushTrain(o, v, depth);
            if (shunted) continue;
            // Read the speed before the state is rolled back, because the rollback zeroes it and
            // the log and hard-stop test need the impact speed.
            float speed = MathF.Abs(v.State.Speed);
            // The mover goes back to its pre-move state and stops; a stop above 10 m/s counts as
            // hard.
            v.State = before; v.State.Speed = 0;
            if (Environment.GetEnvironmentVariable("TRAIN_DEBUG") == "1")
                Log.Info($"[train] {v.Obj.Id} stopped against {o.Obj.Id} at {speed:F1} m/s ({(o.Driver != null ? "driven" : "can't be pushed")})");
            return speed > 10f; // hard, head-on
        }
        return false;
    }

    /// <summary>Pushes train o along its line, out of v's way, and moves its riders with
    /// it. Returns false, with o left where it was and stopped, when it can't be moved clear.</summary>
    bool PushTrain(SVehicle o, SVehicle v, int depth)
    {
        float moved = TrainCollision.Along(ref v.State, v.Def, ref o.State, o.Def);
        // Non-overlapping trains count as already moved clear.
        if (float.IsNaN(moved)) return true; // no overlap along the line to resolve
        // This is the gap still missing to reach touching distance, plus 0.02 m so the pair ends
        // up just clear. For example, Touch 12 and separation 11.5 gives need 0.52 m.
        float need = TrainCollision.Touch(v.Def, o.Def) - MathF.Abs(moved) + 0.02f;
        if (need <= 0f) return true; // already clear
        Vector3 pushFwd = MathX.FlatForward(v.State.Yaw) * MathF.Sign(moved);
        // ShoveTrain moves o by a signed distance. This sign turns the push direction into o's own
        // facing, so a train parked facing the other way is still pushed away from v.
        int pushDir = Vector3.Dot(MathX.FlatForward(o.State.Yaw), pushFwd) >= 0 ? +1 : -1;
        var was = o.State;
        VehicleDefs.ShoveTrain(ref o.State, need * pushDir, World);
        // The shove is undone if o ran into something further along, or if it still overlaps v by
        // more than the 0.05 m tolerance.
        if (TrainsCollide(o, was, depth + 1) || MathF.Abs(TrainCollision.Along(ref v.State, v.Def, ref o.State, o.Def))
            < TrainCollision.Touch(v.Def, o.Def) - 0.05f)
        {
            o.State = was; o.State.Speed = 0; // can't be moved clear — nothing moves
            return false;
        }
        o.State.Speed = TrainCollision.Pushed(ref o.State, v.State.Speed,
            MathX.FlatForward(v.State.Yaw) * MathF.Sign(v.State.Speed == 0 ? moved : v.State.Speed));
        o.Obj.Pos = o.State.Pos;
        // Riders are moved with the pushed train so they stay on their seats.
        for (int i = 0; i < o.Passengers.Length; i++) // the pushed train carries its riders along
            if (o.Passengers[i] is { } rider)
            {
                rider.Move.Pos = VehicleDefs.PassengerPos(ref o.State, i);
                rider.Move.Vel = MathX.FlatForward(o.State.Yaw) * o.State.Speed;
            }
        return true;
    }

    /// <summary>Console: "train list" lists the rail lines and the trains on them.</summary>
    void AdminTrain(string[] a, Action<string> reply)
    {
        if (a.Length > 1 && a[1] == "list")
        {
            var net = Map.RailNet;
            reply(net.Lines.Count + " lines (" + string.Join(", ",
                net.Lines.Select(l => $"{l.Index}:{l.Length:F0}m" + (l.Closed ? " ring" : l.Siding ? " siding" : "")))
                + "); trains: " + string.Join(" ", _vehicles.Where(v => v.Def.Class == VehicleClass.Rail)
                    .Select(v => $"{v.Obj.Id}@{v.State.RailLine}:{v.State.RailAt:F0}/{v.State.RailDir}")));
        }
        else reply("train list");
    }

    /// <summary>The map's traversal set, built once per map and rebuilt when the map
    /// changes; handed to the server world (<see cref="SpawnTraversal"/>) and to each
    /// joining player (<see cref="SendTraversal"/>).</summary>
    TraversalSet Trav
    {
        get
        {
            // The set is rebuilt whenever the Map reference changes, not only when it is first
            // needed.
            if (_trav == null || _travMap != Map) { _travMap = Map; _trav = Traversal.Build(Map, Log.Info, World); }
            return _trav;
        }
    }
    void SpawnTraversal()
    {
        // The server world reads the map's traversal set in its own queries.
        if (World != null) World.Traversal = Trav;
    }
    /// <summary>Sends the map's traversal set to a player, reliably and in order.</summary>
    void SendTraversal(ServerPlayer p)
    {
        // The world is brought back in line with the current set before it is sent, in case the
        // map changed since SpawnTraversal.
        if (World != null && World.Traversal != Trav) World.Traversal = Trav;
        _w.Reset(); _w.Put((byte)Msg.Traversal); Trav.Write(_w);
        SendTo(p, _w, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Whether the player is in one of the traversal movement modes.</summary>
    static bool OnTraversal(ServerPlayer p) => p.Move.Mode is MoveMode.VineClimb or MoveMode.Vault or MoveMode.Zipline or MoveMode.VineSwing;

    /// <summary>Starts pushing a beached boat: the hull slides for a fixed distance
    /// (<see cref="StepBoatPush"/>). Bots don't push.</summary>
    void PushBoat(ServerPlayer p, SVehicle v)
    {
        if (p.Bot) return;
        var dir = MathX.FlatForward(p.Yaw);
        var away = v.State.Pos - p.Move.Pos; away.Y = 0;
        // The direction is only flipped when the player stands more than 0.1 m from the hull
        // centre and looks clearly away from it (dot below -0.2).
        if (away.LengthSquared() > 0.01f && Vector3.Dot(Vector3.Normalize(away), dir) < -0.2f)
            dir = Vector3.Normalize(away); // facing away from the hull: push it away from the player
        v.PushDir = dir; v.PushLeft = 1.6f;
        Notice(p, "The " + v.Def.Name + " is out of the water: you push it (F again to push it on). In water it floats and can be ridden.");
        Log.Info($"[vehicle] {p.Name} pushes the {v.Def.Name} {v.Obj.Id} at {v.State.Pos.X:F1},{v.State.Pos.Z:F1}");
    }

    /// <summary>A hull being pushed slides until the push distance is used up, something
    /// stops it, it floats, or somebody is aboard.</summary>
    void StepBoatPush(SVehicle v, float dt)
    {
        if (v.Driver != null || v.AnyPassenger) { v.PushLeft = 0f; return; }
        // At 2.4 m/s a full 1.6 m push takes about 0.67 s, and the last step is clamped to what is
        // left.
        float d = MathF.Min(v.PushLeft, 2.4f * dt);
        v.PushLeft -= d;
        var from = v.State.Pos;
        var to = from + v.PushDir * d;
        float from_ground = GroundUnder(from), to_ground = GroundUnder(to);
        // A step up in the ground: the push stops.
        if (to_ground - from_ground > 0.5f)
        { if (Environment.GetEnvironmentVariable("VEH_DEBUG") == "1") Log.Info($"[vehicle] push of the {v.Def.Name} stopped: ground {from_ground:F2} -> {to_ground:F2}"); v.PushLeft = 0f; return; }
        float wl = Map.WaterLevel(to.X, to.Z);
        // A value above float.MinValue means there is water here. The hull floats once the water
        // is at least 0.45 m deep over the ground.
        bool nowInWater = wl > float.MinValue && wl - to_ground >= 0.45f;
        to.Y = nowInWater ? wl - v.Def.Draft : to_ground;
        // A free hull stops where it would end up inside something; a hull already stuck
        // stops when something other than terrain lies ahead of it.
        float pen_from = VehicleDefs.HullPenetration(v.Def, from, v.State.Yaw, World),
            pen_to = VehicleDefs.HullPenetration(v.Def, to, v.State.Yaw, World);
        bool hull_from = pen_from > 0.01f,
            hull_to = pen_to > 0.01f;
        bool peek(Vector3 at) => World.Raycast(at + new Vector3(0, 1.2f, 0), v.PushDir, VehicleDefs.HullFrontOf(v.Def) + d,
            ColLayer.Vehicle | ColLayer.World, 0u) is var h && h.Hit && !h.Terrain;
        // A free hull stops if the target spot would be inside something. A hull that already
        // overlaps something only stops when a non-terrain hit lies ahead, so it can still be
        // pushed out of terrain it is stuck in.
        if (hull_from ? peek(from) : hull_to)
        { if (Environment.GetEnvironmentVariable("VEH_DEBUG") == "1") Log.Info($"[vehicle] push of the {v.Def.Name} stopped: hull in something {pen_from:F2} -> {pen_to:F2}"); v.PushLeft = 0f; return; }
        // Once afloat, the remaining push distance is dropped, but this final step is still
        // applied.
        if (nowInWater) v.PushLeft = 0f; // afloat: the rest is sailing, not pushing
        v.State.Pos = to;
        v.State.Speed = 0;
    }

    /// <summary>The ground beneath an XZ point: the higher of the map's terrain height
    /// and the collider world's ground.</summary>
    float GroundUnder(Vector3 at) => MathF.Max(Map.Height(at.X, at.Z),
        World.GroundHeight(at.X, at.Z, 0.5f, at.Y + 0.8f, new List<Box>()));

    ushort _lowGrade => Items.Refining.LowGrade;

    // ---------- vehicles ----------

    void SpawnVehicles(Rng rng, float landKm2)
    {
        // The list is cleared even when vehicles are switched off, so no vehicles from a previous
        // map remain.
        _vehicles.Clear();
        if (Cfg.Vehicles == false) return;
        int made = 0;
        foreach (var d in VehicleDefs.All)
        {
            if (d.Class == VehicleClass.Rail) continue; // trains are placed by SpawnTrains
            // Minicopters always get at least one. For example, 0.5 per km² on 6 km² at density 1
            // gives 3.
            int n = Math.Max(d.Type == VehicleType.Minicopter ? 1 : 0,
                (int)MathF.Round(d.SpawnPerKm2 * landKm2 * Cfg.VehicleDensity));
            int placed = 0;
            // Each type gets at most 40 tries per vehicle wanted. A type with n = 0 is never
            // tried.
            for (int tryN = 0; placed < n && tryN < n * 40; tryN++)
            {
                var spot = d.Type == VehicleType.Snowmobile ? SnowSpot(rng)
                    : d.Class == VehicleClass.Ground ? (Map.Roads.Count > 0 && rng.Chance(0.7f) ? RoadSpot(rng) : LandSpot(rng, d.Class == VehicleClass.Air ? 6 : 2.5f))
                    : d.Class == VehicleClass.Water ? ShoreSpot(rng) : LandSpot(rng, d.Class == VehicleClass.Air ? 6 : 2.5f);
                if (spot == null) continue;
                AddVehicle(d, spot.Value, rng.Next() * MathF.PI * 2);
                placed++; made++;
            }
        }
        made += SpawnTrains(rng);
        made += SpawnHangarSnowmobiles();
        if (made > 0) Log.Info($"vehicles: {made} ({string.Join(", ", _vehicles.GroupBy(v => v.Def.Name).Select(g => g.Count() + " " + g.Key))})");
    }

    /// <summary>Creates a vehicle and its world object at a spot, with full health and,
    /// except for trains, fuel for twice its fuel time.</summary>
    SVehicle AddVehicle(VehicleDef d, Vector3 pos, float yaw)
    {
        var o = new SObject { Id = NextId(), Def = (byte)d.Type, Kind = 4, Pos = pos };
        var s = new SVehicle { Obj = o, Def = d, Passengers = new ServerPlayer[d.Seats.Length],
            PassengerIds = new ushort[d.Seats.Length], PassengerAt = new double[d.Seats.Length],
            State = new VehicleState { Type = d.Type, Pos = pos, Yaw = yaw, Stamina = 100,
                Health = d.MaxHealth,
                FuelLeft = d.FuelSeconds > 0 && d.Class != VehicleClass.Rail ? d.FuelSeconds * 2 : 0f,
                RailLine = -1 } };
        o.Vehicle = s;
        _objects.Add(o); _vehicles.Add(s);
        return s;
    }

    /// <summary>A random land spot for a vehicle, clear of prefabs and houses; null
    /// when the picked spot doesn't qualify.</summary>
    Vector3? LandSpot(Rng rng, float clear)
    {
        var n = Map.RandomLand(rng, 0.9f, 30, 0.25f);
        if (InPrefab(n, clear) || NearHouse(new Vector2(n.X, n.Z), 4f) || Map.IsLand(n.X, n.Z) == false) return null;
        return new Vector3(n.X, Map.Height(n.X, n.Z), n.Z);
    }

    /// <summary>A point a few metres off a road's centre line — where a parked car
    /// fits on the shoulder. Roads with fewer than two points are not used.</summary>
    Vector3? RoadSpot(Rng rng)
    {
        // The modulo keeps the index in range if Next returns exactly 1.
        var r = Map.Roads[(int)(rng.Next() * Map.Roads.Count) % Map.Roads.Count];
        if (r.Length < 2) return null;
        int i = (int)(rng.Next() * (r.Length - 1));
        var a = r[i]; var b = r[i + 1];
        // The tiny X offset keeps Normalize away from a zero vector when two road points coincide.
        var along = Vector3.Normalize(b - a + new Vector3(0.0001f, 0, 0));
        // The car goes 4 m to one side of the centre line, chosen at random.
        var across = new Vector3(-along.Z, 0, along.X) * (rng.Chance(0.5f) ? 4f : -4f);
        var n = Vector3.Lerp(a, b, rng.Next()) + across;
        if (Map.IsLand(n.X, n.Z) == false || InPrefab(n, 1.5f)) return null;
        return new Vector3(n.X, Map.Height(n.X, n.Z), n.Z);
    }

    /// <summary>A boat's spot: water between 1.2 and 6 m deep, searched around random
    /// points near the shore; the boat sits at the water surface.</summary>
    Vector3? ShoreSpot(Rng rng)
    {
        for (int tries = 0; tries < 30; tries++)
        {
            var n = Map.RandomLand(rng, 0.98f, 10, 1f);
            // Each try probes 12 directions 30 degrees apart at 8 to 56 m in 6 m steps, 108 points
            // in all.
            for (float a = 0; a < MathF.PI * 2; a += MathF.PI / 6)
                for (float dist = 8; dist < 60f; dist += 6)
                {
                    float x = n.X + MathF.Cos(a) * dist, z = n.Z + MathF.Sin(a) * dist;
                    float wl = Map.WaterLevel(x, z);
                    // This is the terrain height; the water depth is wl minus it.
                    float depth = Map.Height(x, z);
                    if (wl > float.MinValue && wl - depth > 1.2f && wl - depth < 6f)
                        return new Vector3(x, wl, z);
                }
        }
        return null;
    }

    void OnUseVehicle(ServerPlayer p, uint objId)
    {
        var v = _vehicles.FirstOrDefault(x => x.Obj.Id == objId);
        if (v == null || p.Standing == false) return;
        if (v.Def.Type == VehicleType.CargoShip) { CargoUse(p, v); return; }
        // `is ... or ...` binds tighter than `&&`, so JunkUse is only called for wrecks and
        // cranes.
        if (v.Def.Type is VehicleType.CarWreck or VehicleType.MagnetCrane && JunkUse(p, v)) return;
        // A submarine that is crewed or afloat is handled by SubUse.
        if (v.Def.Type == VehicleType.Submarine && (
            v.Driver != null || v.AnyPassenger || !VehicleDefs.Beached(v.Def, v.State.Pos, Map, null)))
        { SubUse(p, v); return; }
        if (VehicleDefs.DistanceTo(v.State.Pos, v.State.Yaw, v.Def, p.Move.Pos) > v.Def.Radius + 2.5f)
        { Notice(p, "Too far away."); return; }
        // A wall between the player and the vehicle cancels the use.
        if (VehicleDefs.MountClear(World, p.Eye, ref v.State, v.Def) == false)
        { Notice(p, "You can't reach it from here."); return; }
        if (p.Move.Mode == MoveMode.Walk && p.Move.Grounded == false && p.Move.Vel.Y < -10)
        { Notice(p, "You can't get on while falling."); return; }
        if (v.Aboard(p)) return;
        // An empty vehicle on the shore is pushed instead of mounted (<see cref="PushBoat"/>).
        if (v.Driver == null && v.AnyPassenger == false && VehicleDefs.Beached(v.Def, v.State.Pos, Map, World))
        { PushBoat(p, v); return; }
        // An occupied vehicle turns the player away in Battle mode or when anyone aboard is on
        // another team. Trains take everyone.
        if ((v.Driver != null || v.AnyPassenger) && v.Def.Class != VehicleClass.Rail
            && (Mode == GameMode.Solo || AllSameTeam(v, p) == false))
        { Notice(p, "Someone is on the " + v.Def.Name + "."); return; }
        if (p.Bot)
        {
            if (v.Driver == null && p.Npc == false && v.Def.Class is VehicleClass.Ground or VehicleClass.Water or VehicleClass.Animal
                && v.Passengers.Any(q => q != null && q.Bot == false && q.Team == p.Team))
            { SeatDriver(p, v); return; } // a squad bot drives only while one of its humans rides along
            int bs = v.FreePassenger(); // otherwise bots take passenger seats only
            if (bs < 0) return;
            Seat(p, v, bs); return;
        }
        var human = v.Driver;
        if (human != null && human.Bot)
        {
            // Someone climbing into a bot's car takes the driver's seat.
            Dismount(human); SeatDriver(p, v); return;
        }
        if (v.Driver == null) { SeatDriver(p, v); return; }
        int freeSeat = v.FreePassenger();
        if (freeSeat < 0)
        {
            // A bot passenger gives its seat up to a human.
            for (int i = 0; i < v.Passengers.Length && freeSeat < 0; i++)
                if (v.Passengers[i] is { } q && q.Bot) { Dismount(q); freeSeat = i; }
            if (freeSeat < 0)
            { Notice(p, v.Def.HasPassenger ? $"The {v.Def.Name} is full." : $"Someone is on the {v.Def.Name}."); return; }
        }
        Seat(p, v, freeSeat);
        Notice(p, PassengerNotice(v, freeSeat));
    }

    /// <summary>The help line for a passenger seat: a seat or a standing place.</summary>
    static string PassengerNotice(SVehicle v, int seat)
    {
        // A seat index out of range gets the seated text.
        if (seat < 0 || seat >= v.Def.Seats.Length || VehicleDefs.Standing(ref v.Def.Seats[seat]) == false)
            return v.Def.Name + ": passenger seat · use your guns · X next seat · F get off";
        return v.Def.Name + ": standing " + (v.Def.Class == VehicleClass.Rail ? "on the back" : "in the cargo bay")
            + " · use your guns · X move along · F get off";
    }

    string AdminSeat(ServerPlayer p, uint vehicleId, int seat)
    {
        var v = _vehicles.FirstOrDefault(x => x.Obj.Id == vehicleId);
        if (v == null) return "no such vehicle";
        if (p.Vehicle != null) Dismount(p);
        // Seat -1 is the driver's seat, checked separately below.
        if (seat >= 0 && (seat >= v.Passengers.Length || v.Passengers[seat] != null))
            return "that seat is taken";
        if (seat < 0 && v.Driver != null) return "the driver's seat is taken";
        Seat(p, v, seat);
        return $"{p.Name} on seat {seat} of the {v.Def.Name}";
    }

    string AdminWreck(uint vehicleId)
    {
        var v = _vehicles.FirstOrDefault(x => x.Obj.Id == vehicleId);
        if (v == null) return "no such vehicle";
        WreckVehicle(v);
        return $"{v.Def.Name} wrecked";
    }

    static bool AllSameTeam(SVehicle v, ServerPlayer p)
    {
        if (v.Driver != null && v.Driver.Team != p.Team) return false;
        foreach (var q in v.Passengers)
            if (q != null && q.Team != p.Team) return false;
        return true;
    }

    void SeatDriver(ServerPlayer p, SVehicle v)
    {
        Seat(p, v, -1);
        if (p.Bot && p.Npc == false)
        {
            // A squad bot at the wheel tells its humans aboard how to direct it.
            foreach (var q in v.Passengers)
                if (q != null && q.Bot == false && q.Team == p.Team)
                    Notice(q, p.Name + " drives. Mark a spot (middle mouse button) and it takes you there; no marker: into the safe zone when you are outside it.");
        }
        string pass = v.Def.HasPassenger ? " · X next seat" : "";
        // An empty tank is filled from the driver's low grade fuel, outside training.
        if (v.Def.FuelSeconds > 0 && v.State.FuelLeft <= 0 && Training == false && p.Bot == false && TakeFuel(v, p))
        { v.State.FuelLeft += v.Def.FuelSeconds; Log.Info($"[vehicle] {p.Name}: low grade fuel into the empty tank of the {v.Def.Name}"); }
        Notice(p, v.Def.Class == VehicleClass.Air
            ? v.Def.Name + ": mouse turns · W / S forward / back · A / D slide · SPACE up · CTRL down" + pass + " · F get off · burns low grade fuel"
            : v.Def.Class == VehicleClass.Rail
            ? v.Def.Name + ": W / S drive along the rails · hold A or D at a junction to take that siding · burns low grade fuel from your inventory · F get off"
            : v.Def.Class == VehicleClass.Animal
            ? v.Def.Name + ": W walk · SHIFT gallop (tires it) · A / D turn" + pass + " · F get off"
            : v.Def.Pedals
            ? v.Def.Name + ": W / S · A / D steer · runs on your stamina" + pass + " · F get off"
            : v.Def.Name + ": W / S throttle · A / D steer · burns low grade fuel from your inventory" + pass + " · F get off");
    }

    /// <summary>Seats a player: -1 is the driver's seat, 0 and up the passenger seats.</summary>
    void Seat(ServerPlayer p, SVehicle v, int seat)
    {
        if (seat >= 0) { v.Set(seat, p); v.PassengerAt[seat] = Time; }
        else { v.Driver = p; v.MountedAt = Time; v.StoppedSince = 0; }
        p.Vehicle = v;
        // Any carrier-relative position is dropped; the rider now follows the vehicle.
        p.Move.Carrier = 0; p.Move.Local = default;
        p.Move.Mode = MoveMode.Driving;
        p.Move.Vel = Vector3.Zero;
        p.Move.Crouched = false;
        p.Move.Lean = 0f;
        p.ReloadEnd = p.UseEnd = -1; // reloading or mid-gather can't be continued in the vehicle
        // The position is set last, after the seat is recorded, because RiderPos looks the seat up
        // through SeatOf.
        p.Move.Pos = RiderPos(v, p);
    }

    /// <summary>Where a rider sits: the driver at the driver's seat
    /// (<see cref="VehicleDefs.SeatPos"/>), a passenger at their passenger position.</summary>
    static Vector3 RiderPos(SVehicle v, ServerPlayer p)
    {
        int s = v.SeatOf(p);
        // SeatOf counts passengers from 1, so passenger index k is s - 1. Zero or less gets the
        // driver's position.
        return s <= 0 ? VehicleDefs.SeatPos(ref v.State)
            : VehicleDefs.PassengerPos(ref v.State, s - 1);
    }

    /// <summary>Whether the player rides a passenger seat of a vehicle whose passengers may shoot.</summary>
    bool IsPassenger(ServerPlayer p) => p.Vehicle != null && p.Vehicle.SeatOf(p) > 0
        && VehicleDefs.PassengersArmed(p.Vehicle.Def.Type);

    /// <summary>F while seated gets off — except within half a second of getting on,
    /// so the press that mounted the vehicle doesn't dismount it.</summary>
    void UseWhileDriving(ServerPlayer p)
    {
        var at = -9d; var v = p.Vehicle;
        // With no vehicle, at stays -9, so the half-second guard never triggers.
        if (v != null) { int s = v.SeatOf(p); at = s > 0 ? v.PassengerAt[s - 1] : v.MountedAt; }
        if (v != null && p.Vehicle != null && Time - at < 0.5)
        { Log.Info($"[vehicle] {p.Name}: the F that got them on the {p.Vehicle.Def.Name} ignored"); return; }
        Dismount(p);
    }
}

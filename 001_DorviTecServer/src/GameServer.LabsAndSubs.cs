using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using DorviTec.Building;
using DorviTec.Map;
using DorviTec.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>Underground stations, scripted crews and tunnel NPCs, one line each.</summary>
    private string UndergroundStatus()
    {
        var stations = UStations();
        var sb = new StringBuilder($"{stations.Count} underground stations; railway {Map.RailNet.Lines.Count} lines ({Map.RailNet.Lines.Count(l => l.Prefab)} of prefabs)\n");
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        static string AliveAt(List<ServerPlayer> list)
            => string.Join(" ", list.Where(n => n.Alive).Select(n => $"{n.Move.Pos.X:F1},{n.Move.Pos.Y:F1},{n.Move.Pos.Z:F1}"));

        foreach (var st in stations)
        {
            // A track equal to the station's own position marks that no track was found.
            string noTrack = st.Track == st.Pre.Pos ? " (no track found)" : "";
            // Invariant culture keeps decimal points the same on every server locale.
            sb.AppendLine(string.Create(inv, $"  {System.IO.Path.GetFileNameWithoutExtension(st.Pre.Path)} at {st.Pre.Pos.X:F0},{st.Pre.Pos.Z:F0}: floor {st.Floor:F1}, track {st.Track.X:F1},{st.Track.Y:F1},{st.Track.Z:F1}{noTrack}"));
        }
        foreach (var (name, crew) in _uCrewMarks)
            sb.AppendLine(string.Create(inv, $"  {name}: {crew.Count(n => n.Alive)} of {crew.Count} alive: {AliveAt(crew)}"));
        foreach (var (id, thing) in _mThings)
        {
            // Only mission things whose id ends in "_tunnel" are listed.
            if (!id.EndsWith("_tunnel")) continue;
            sb.AppendLine(string.Create(inv, $"  {id} (in the tunnels): {thing.Npcs.Count(n => n.Alive)} of {thing.Npcs.Count} alive: {AliveAt(thing.Npcs)}"));
        }
        return sb.ToString();
    }

    /// <summary>The moon pools of the loaded map, found once per map.</summary>
    private List<UnderwaterLab.MoonPool> LabPools()
    {
        // Pools are searched again whenever the map name changes.
        if (_labPools is null || _labPoolsMap != _mapName)
        {
            _labPools = UnderwaterLab.Pools(Map, World);
            _labPoolsMap = _mapName;
        }
        return _labPools;
    }

    /// <summary>A place in an underwater lab: the pool is picked by a "$" place, "nearest", "farthest" or at random; the point is its berth, stand, top or a walkable floor spot.</summary>
    private Vector3? LabPlace(JsonNode? lab, string point, bool random)
    {
        var pools = LabPools();
        if (pools.Count == 0) return null;
        // A missing or non-string node means "random".
        string how = lab is JsonValue jv && jv.TryGetValue(out string? s) ? s! : "random";

        UnderwaterLab.MoonPool pool;
        if (how.StartsWith("$"))
        {
            if (PlaceOf(lab, false) is not { } near) return null;
            pool = pools.OrderBy(q => Vector3.DistanceSquared(q.Top, near)).First();
        }
        else
        {
            var alive = MissionPlayers().Where(p => p.Alive).ToList();
            // The centre is the mean ground position of living mission players, or the origin if
            // none are alive.
            Vector3 centre = alive.Count > 0
                ? new Vector3(alive.Average(p => p.Move.Pos.X), 0f, alive.Average(p => p.Move.Pos.Z))
                : Vector3.Zero;
            // Large pools, when the map has any, are the only candidates for nearest, farthest and
            // random picks. A "$" pick ignores this and measures in 3D.
            if (pools.Any(q => q.Large)) pools = pools.Where(q => q.Large).ToList();
            pool = how switch
            {
                "nearest" => pools.OrderBy(q => MathX.Dist2D(q.Top, centre)).First(),
                "farthest" => pools.OrderByDescending(q => MathX.Dist2D(q.Top, centre)).First(),
                _ => pools[(int)(_mRng.Next() * pools.Count) % pools.Count],
            };
        }

        // Picking the berth also sets the yaw that MissionSpawnSubmarine reads; NaN there means no
        // berth yaw was set.
        if (point == "berth") { _mPlaceYaw = pool.Yaw; return pool.Berth; }
        if (point == "stand") return pool.Stand;
        if (point != "floor") return pool.Top;

        string key = $"{pool.Module.X:F0}:{pool.Module.Z:F0}";
        // Floor spots are cached per lab module and never come back empty, since the pool's stand
        // is added when none are reachable. Random draws pop from the end, so once a list is used
        // up the next call traces and shuffles it again.
        if (!_labFloors.TryGetValue(key, out var floors) || floors.Count == 0)
        {
            // Shut hand doors are opened while the walk is traced, so the rooms behind them count.
            var shut = LabHandDoors(pool.Top, 80f).Where(d => d.Net.State == 0).ToList();
            foreach (var d in shut) { d.Net.State = 1; EntityColliders.Refresh(d.Net, World, Buildings); }
            try
            {
                _labFloors[key] = floors = UnderwaterLab.ReachableFloor(Map, World, pool, 70f, 40, 5f);
            }
            finally
            {
                // The finally block shuts the doors and refreshes their colliders even if the
                // trace throws, so no door is left open.
                foreach (var d in shut) { d.Net.State = 0; EntityColliders.Refresh(d.Net, World, Buildings); }
            }
            for (int i = floors.Count - 1; i > 0; i--)
            {
                // Clamping j to i keeps the Fisher–Yates swap index within 0..i even if the random
                // product reaches i + 1.
                int j = System.Math.Min(i, (int)(_mRng.Next() * (i + 1)));
                (floors[i], floors[j]) = (floors[j], floors[i]);
            }
            Log.Game($"mission {_missionId}: {floors.Count} floor spots in the lab at {pool.Module.X:F0},{pool.Module.Z:F0} that a walk from its moon pool reaches");
            // The log above counts only traced spots, before this fallback is added.
            if (floors.Count == 0) floors.Add(pool.Stand);
        }
        // A fixed pick always returns the same first spot and never uses it up.
        if (!random) return floors[0];
        Vector3 spot = floors[^1];
        floors.RemoveAt(floors.Count - 1);
        return spot;
    }

    /// <summary>Plain hand-opened doors within <paramref name="r"/> of a spot — no elevator, IO-held, wheel or locked doors.</summary>
    private IEnumerable<SEntity> LabHandDoors(Vector3 at, float r)
        => _entities.Values.Where(e => e.Kind == EntKind.MapDoor && Vector3.DistanceSquared(e.Net.Pos, at) <= r * r
            && !IsElevatorDoor(e) && !IoHoldsDoor(e) && !IoWheelDoor(e) && !_mapLocks.ContainsKey(e.Id));

    /// <summary>A player holding jump in a moon pool's water for a moment is lifted out onto its rim.</summary>
    private void TickLabPools()
    {
        if (Tick % 6 != 0 || _prefabCol is null) return;
        var pools = LabPools();
        if (pools.Count == 0) return;
        foreach (var p in Players.Values)
        {
            bool afloat = p.Alive && !p.Npc && p.InMatch && p.Vehicle is null
                && (p.Move.Mode is MoveMode.Walk or MoveMode.Swim);
            // Only counts below -3, while swimming or airborne, and not while crouch is also held.
            bool jumping = afloat && p.Move.Pos.Y <= -3f && (p.Move.Mode != MoveMode.Walk || !p.Move.Grounded)
                && (p.LastInput.Buttons & Buttons.Jump) != 0 && (p.LastInput.Buttons & Buttons.Crouch) == 0;
            UnderwaterLab.MoonPool? inPool = null;
            if (jumping)
                foreach (var m in pools)
                    if (UnderwaterLab.InPool(World, m, p.Move.Pos)) { inPool = m; break; }
            // Any sample without jumping in a pool resets the timer, so jump must be held for the
            // whole PoolLiftAfter.
            if (inPool is not { } pool) { _poolJumpSince.Remove(p.Id); continue; }

            if (!_poolJumpSince.TryGetValue(p.Id, out double since)) _poolJumpSince[p.Id] = Time;
            else if (Time - since >= PoolLiftAfter)
            {
                _poolJumpSince.Remove(p.Id);
                // The 0.05 rise keeps the lifted player from starting inside the rim surface.
                Vector3 rim = UnderwaterLab.RimSpot(Map, World, pool, p.Move.Pos, p.Yaw) + new Vector3(0f, 0.05f, 0f);
                // AirPeakY starts from the rim height rather than the depth the player came from.
                p.Move.Pos = rim; p.Move.Vel = Vector3.Zero; p.Move.Mode = MoveMode.Walk; p.Move.Grounded = false; p.Move.AirPeakY = rim.Y;
                Notice(p, "You climb out of the moon pool.");
                _mCheckAt = 0;
            }
        }
    }

    /// <summary>A mission's submarine: placed at its berth, optionally marked, and kept topped up for the players when its seats are "players".</summary>
    private void MissionSpawnSubmarine(JsonObject o)
    {
        string id = (string?)o["id"] ?? "sub";
        if (PlaceOf(o["at"], false) is not { } at)
        {
            Log.Warn($"mission {_missionId}: the submarine {id} has no place");
            return;
        }
        float yaw = float.IsNaN(_mPlaceYaw) ? 0f : _mPlaceYaw;
        // Seats default to "players" when not given.
        var subs = new MissionSubs { Berth = at, Yaw = yaw, ForAll = ((string?)o["seats"] ?? "players") == "players" };
        _mSubs[id] = subs;
        _mThings[id] = new MissionThing { Id = id, Kind = "submarine", Spec = o, Seen = true };
        AddMissionSub(subs);
        if (o["marker"] is JsonValue label)
        {
            // An older marker with this id is removed first, so spawning again keeps one marker.
            _mMarkers.RemoveAll(m => m.Id == "of:" + id);
            _mMarkers.Add(new MissionMarker
            {
                Id = "of:" + id,
                Label = (string?)label,
                At = new JsonObject { ["entity"] = id },
                Stage = _mStage,
                Keep = (bool?)o["keep"] ?? false,
                Pos = at,
            });
        }
        Log.Game(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"mission {_missionId}: submarine {id} at {at.X:F1},{at.Y:F1},{at.Z:F1} (sea bed {Map.Height(at.X, at.Z):F1})"));
    }

    private SVehicle AddMissionSub(MissionSubs subs)
    {
        Vector3 b = subs.Berth;
        float sea = Map.WaterLevel(b.X, b.Z);
        if (sea > float.MinValue)
            b.Y = System.Math.Clamp(b.Y, Map.Height(b.X, b.Z) + 0.35f, System.MathF.Max(sea - 1f, Map.Height(b.X, b.Z) + 0.35f));
        var v = AddVehicle(VehicleDefs.Get(VehicleType.Submarine), b, subs.Yaw);
        subs.Vehicles.Add(v);
        // Made counts every submarine ever spawned, destroyed ones included, so the cap of eight
        // is a total.
        subs.Made++;
        return v;
    }

    /// <summary>Take a submarine out of the game entirely — anyone aboard is dismounted first.</summary>
    private void RemoveSubmarine(SVehicle v)
    {
        // A vehicle already removed is ignored, so calling this twice does nothing more.
        if (!_vehicles.Contains(v)) return;
        if (v.Driver is { } d) Dismount(d);
        foreach (var p in v.Passengers.ToArray()) if (p is not null) Dismount(p);
        _vehicles.Remove(v);
        _objects.Remove(v.Obj);
    }

    /// <summary>Keeps each players' mission sub topped up — when none lies at its berth and a player is waiting nearby (or all of them are gone), another comes up, eight at most.</summary>
    private void TickMissionSubs()
    {
        if (_mSubs.Count == 0) return;
        foreach (var subs in _mSubs.Values)
        {
            // Submarines already taken out of the game are dropped before the berth and count
            // checks.
            subs.Vehicles.RemoveAll(v => !_vehicles.Contains(v));
            if (!subs.ForAll || subs.Made >= 8) continue;
            // A submarine counts as at its berth within 7 units.
            bool gone = !subs.Vehicles.Any(v => Vector3.Distance(v.State.Pos, subs.Berth) < 7f);
            bool waiting = MissionPlayers().Any(p => p.Alive && !p.Bot && p.Connected
                && !(p.Vehicle is { Def: { Type: VehicleType.Submarine } })
                && Vector3.Distance(p.Move.Pos, subs.Berth) < 150f);
            // With no player waiting, a replacement appears only once every submarine of this
            // mission is gone.
            if (gone && (waiting || subs.Vehicles.Count == 0)) { AddMissionSub(subs); Announce("Another submarine has come up under the moon pool."); _mDirty = true; }
        }
    }

    // ---------------- Players and submarines ----------------

    private bool OverSubmarine(ServerPlayer p, SVehicle v)
        => UnderwaterLab.Inside(Map, p.Move.Pos) && v.State.Pos.Y < p.Move.Pos.Y - 0.5f && p.Move.Pos.Y - v.State.Pos.Y < 6.5f
           && MathX.Dist2D(p.Move.Pos, v.State.Pos) < v.Def.Radius + 2.5f;

    private void SubUse(ServerPlayer p, SVehicle v)
    {
        if (v.Aboard(p)) return;
        // Reaching down through the moon pool's water surface.
        bool above = OverSubmarine(p, v);
        // The range and reach checks are skipped when reaching down from above the hull.
        if (!above && VehicleDefs.DistanceTo(v.State.Pos, v.State.Yaw, v.Def, p.Move.Pos) > v.Def.Radius + 2.5f) { Notice(p, "Too far away."); return; }
        if (!above && !VehicleDefs.MountClear(World, p.Eye, ref v.State, v.Def)) { Notice(p, "You can't reach it from here."); return; }
        if (v.Driver is not null || v.AnyPassenger)
        {
            // An occupied submarine is shared only with teammates, and never in free-for-all.
            if (_mode == GameMode.Solo || !AllSameTeam(v, p)) { Notice(p, "Someone is in the submarine."); return; }
        }
        if (p.Looting is not null) StopLooting(p);
        // An AI driver gives the driver's seat up to a person.
        if (v.Driver is { } old && old.Bot && !p.Bot) Dismount(old);
        if (v.Driver is null && !p.Bot) { Seat(p, v, -1); Notice(p, "Submarine: W / S drive · A / D turn · SPACE up · CTRL down · you breathe inside · X next seat · F get out"); }
        else
        {
            int free = v.FreePassenger();
            if (free < 0)                              // no empty seat: an AI passenger gives way to a person
                for (int i = 0; i < v.Passengers.Length && free < 0; i++)
                    if (v.Passengers[i] is { } bot && bot.Bot && !p.Bot) { Dismount(bot); free = i; }
            if (free < 0) { Notice(p, "The submarine is full."); return; }
            Seat(p, v, free); Notice(p, "Submarine: passenger seat · you breathe inside · X next seat · F get out");
        }
    }

    private void SubLeave(ServerPlayer p, SVehicle v)
    {
        int seat = v.SeatOf(p);
        // Seat 0 is the driver and seat n is passenger n - 1; a negative seat clears nothing.
        if (seat > 0) v.Set(seat - 1, null); else if (seat == 0) v.Driver = null;
        p.Vehicle = null;
        // Step off beside the hull: the first clear spot in sight of the cabin.
        VehicleState vs = v.State;
        float sea = Map.WaterLevel(vs.Pos.X, vs.Pos.Z);
        Vector3 right = MathX.FlatRight(vs.Yaw), fwd = MathX.FlatForward(vs.Yaw);
        Vector3 spot = vs.Pos + new Vector3(0, 0.4f, 0);
        bool found = false;
        foreach (var o in new[] { right * 1.7f, -right * 1.7f, -fwd * 3.4f, fwd * 2.6f })    // starboard, port, astern, then ahead
        {
            Vector3 q = vs.Pos + o + new Vector3(0f, 0.3f, 0f);
            float ground = World.GroundHeight(q.X, q.Z, 0.35f, q.Y + 0.5f, _probe);
            if (q.Y < ground + 0.1f) q.Y = ground + 0.1f;
            // Over deep water the spot is kept below the surface.
            float watC = Map.WaterLevel(q.X, q.Z);
            // Only where the water is over 1.5 deep is the spot pushed below the surface.
            if (watC > float.MinValue && q.Y > watC - DoorStepMax - 0.1f && watC - ground > 1.5f) q.Y = watC - DoorStepMax - 0.1f;
            if (!PlayerMovement.StandingBlocked(World, q) && World.LineOfSight(vs.Pos + new Vector3(0, 1.0f, 0), q + new Vector3(0, 0.9f, 0), 0))
            { spot = q; found = true; break; }
        }
        // With no clear spot, a submarine lying in water leaves its crew below the surface.
        if (!found && sea > float.MinValue && vs.Pos.Y + 0.4f > sea - DoorStepMax - 0.1f) spot.Y = sea - DoorStepMax - 0.1f;
        // Deeper than a step under water and outside a lab means swimming.
        float dryBelow = Map.WaterLevel(spot.X, spot.Z);
        bool upper = dryBelow > float.MinValue && dryBelow - spot.Y > DoorStepMax && !UnderwaterLab.Inside(Map, spot);
        p.Move.Pos = spot; p.Move.Vel = Vector3.Zero; p.Move.Mode = upper ? MoveMode.Swim : MoveMode.Walk; p.Move.Grounded = false; p.Move.AirPeakY = spot.Y;
    }

    /// <summary>Anyone aboard a submarine breathes inside it.</summary>
    private bool BreathesAboard(ServerPlayer p) => p.Vehicle is { Def.Type: VehicleType.Submarine };
    private float BreathSeconds(ServerPlayer p) => Diving.BreathFor(p.Inv);
}

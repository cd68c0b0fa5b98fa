/*
 * Runs locked-crate events and lets players stand in a carrier vehicle's bay. A scheduled route
 * flight moves a little each tick along waypoints, hovers over drop points to place elite-loot
 * containers tracked in _dropCrates, then flies off; a player's use starts a countdown that
 * TickCh47Route turns into an open crate. Configured crate events are placed by SpawnCrateEvents
 * and started by CrateEventUse, which launches a helicopter whose arrival spawns scientists around
 * the crate; TickCrateEvents opens, respawns and clears them once per second. ResetCh47Route sets
 * the route timer markers: -2 means schedule on the next playing tick, -1 means off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using DorviTec.Physics;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Places a player in the bay of an airborne carrier vehicle. Returns false when the vehicle
    /// type has no carrier definition, there is no world, or the vehicle is on the ground, so
    /// nothing is changed.
    /// </summary>
    bool DismountIntoBay(ServerPlayer p, SVehicle v, int seat)
    {
        CarrierDef? carrier = CarrierDef.For(v.Def.Type);
        if (carrier == null || World == null || VehicleDefs.OnGround(ref v.State, v.Def, World))
            return false;

        var pose = new CarrierPose(carrier, v.State.Pos, v.State.Yaw, v.State.Pitch, v.State.Roll);
        // Seats are numbered from 1 (seat 1 maps to Seats[0]); seat 0 or an index past the array
        // uses Def.Seat.
        Vector3 seatPos = seat > 0 && seat - 1 < v.Def.Seats.Length ? v.Def.Seats[seat - 1].Pos : v.Def.Seat;
        // Spots[0] is read without a check, so a carrier definition needs at least one spot.
        Vector3 best = carrier.Spots[0];
        float bestScore = float.MaxValue;
        foreach (Vector3 spot in carrier.Spots)
        {
            // Each other rider of this vehicle within about 0.7 units of the spot adds 100, so a
            // free spot wins unless it is much farther away. Example: an occupied spot at squared
            // distance 4 scores 104, which loses to a free spot at squared distance 50.
            float taken = 0f;
            foreach (ServerPlayer other in Players.Values)
            {
                if (other != p && other.Move.Carrier == v.Obj.Id && Vector3.DistanceSquared(other.Move.Local, spot) < 0.5f)
                    taken += 100f;
            }
            // The seat position is lowered to the bay floor height before measuring, so the spot
            // nearest below the seat wins.
            float score = Vector3.DistanceSquared(spot, new Vector3(seatPos.X, carrier.Floor, seatPos.Z)) + taken;
            if (score < bestScore)
            {
                bestScore = score;
                best = spot;
            }
        }

        // Movement state is reset to grounded walking before Board attaches the player at the
        // chosen spot in the carrier's frame.
        p.Move.Mode = MoveMode.Walk;
        p.Move.Vel = Vector3.Zero;
        p.Move.Grounded = true;
        p.Move.Crouched = false;
        p.Move.Climbing = false;
        PlayerMovement.Board(ref p.Move, v.Obj.Id, ref pose, best);
        Notice(p, "Standing in the " + v.Def.Name + "'s bay: walk about, off the open back you fall · F take a seat");
        return true;
    }

    /// <summary>
    /// Already riding this vehicle counts as inside. Otherwise the player's position is converted
    /// to vehicle-local coordinates and must be past BoardLo.Z, between StayLo.X and StayHi.X, and
    /// between -1.5 and 3 units in height.
    /// </summary>
    bool CarrierOpen(ServerPlayer p, SVehicle v)
    {
        CarrierDef? carrier = CarrierDef.For(v.Def.Type);
        if (carrier == null)
            return false;
        if (p.Move.Carrier == v.Obj.Id)
            return true;
        Vector3 local = new CarrierPose(carrier, v.State.Pos, v.State.Yaw, v.State.Pitch, v.State.Roll).ToLocal(p.Move.Pos);
        return local.Z > carrier.BoardLo.Z && local.X > carrier.StayLo.X && local.X < carrier.StayHi.X && local.Y > -1.5f && local.Y < 3f;
    }

    /// <summary>
    /// Removes the flight object and forgets all tracked drop crates; the crate containers
    /// themselves stay in the world.
    /// </summary>
    void ResetCh47Route()
    {
        if (_ch47Route != null)
            _objects.Remove(_ch47Route.Obj);
        _ch47Route = null;
        _dropCrates.Clear();
        _ch47RouteNext = ExtrasOn && Extras.Ch47 != null ? -2 : -1;
    }

    void TickCh47Route()
    {
        // Cruise height is 30 units above the terrain or above 0, whichever is higher, and never
        // below the point's own Y.
        float Alt(Vector3 at) => MathF.Max(at.Y, MathF.Max(Map.Height(at.X, at.Z), 0f) + 30f);

        if (_ch47RouteNext == -1d && _ch47Route == null && _dropCrates.Count == 0)
            return;
        if (_phase != MatchPhase.Playing)
            return;

        ExtCh47Route? route = Extras?.Ch47;
        // Converts the -2 marker into a real time. The delay is in minutes with a floor of 0.2
        // minutes (12 s).
        if (route != null && _ch47RouteNext == -2d)
            _ch47RouteNext = Time + MathF.Max(0.2f, Cfg.Ch47FirstMinutes) * 60f;

        if (route != null && _ch47Route == null && _ch47RouteNext > 0d && Time >= _ch47RouteNext)
        {
            // The next launch time is set at takeoff, so the respawn interval counts from
            // departure, with a one-minute minimum.
            _ch47RouteNext = Time + MathF.Max(1f, route.RespawnMinutes) * 60f;
            var flight = new RouteFlight();
            Vector3 first = route.Nodes[0];
            // Entry lies 600 units farther from the map centre than the first node, clamped to the
            // map, and 40 units above cruise height. Example: a first node at X=100, Z=0 gives a
            // start at X=700 if Map.Half allows it. A node within 1 unit of the centre uses +X.
            var outward = new Vector3(first.X, 0f, first.Z);
            outward = outward.LengthSquared() > 1f ? Vector3.Normalize(outward) : Vector3.UnitX;
            var start = new Vector3(
                Math.Clamp(first.X + outward.X * 600f, -Map.Half, Map.Half),
                0f,
                Math.Clamp(first.Z + outward.Z * 600f, -Map.Half, Map.Half));
            start.Y = Alt(first) + 40f;
            flight.Way.Add(start);
            foreach (Vector3 node in route.Nodes)
                flight.Way.Add(new Vector3(node.X, Alt(node), node.Z));
            flight.Way.Add(new Vector3(first.X, Alt(first), first.Z));

            // Drop points are shuffled. With none, the middle node is used. Crates cycle through
            // the points, so 3 crates on 2 points reuse the first point.
            List<Vector3> drops = route.Drops.OrderBy(_ => _rng.Next()).ToList();
            if (drops.Count == 0)
                drops.Add(route.Nodes[route.Nodes.Count / 2]);
            for (int i = 0; i < route.Crates; i++)
                flight.Drops.Add(drops[i % drops.Count]);

            flight.Obj = new SObject { Id = NextId(), Def = 0, Kind = 3, Pos = start };
            _objects.Add(flight.Obj);
            _ch47Route = flight;
            Announce($"A Chinook is flying in with {route.Crates} locked crate{(route.Crates == 1 ? "" : "s")}.");
        }

        RouteFlight? f = _ch47Route;
        if (f != null)
        {
            Vector3 target;
            // Phase 0 follows waypoints. Phase 1 aims 24 units above the next drop's ground. Phase
            // 2 aims 100 units outward and 12 up from the current position, so its target keeps
            // receding.
            if (f.Phase == 0)
            {
                target = f.Way[Math.Min(f.At, f.Way.Count - 1)];
            }
            else if (f.Phase == 1)
            {
                Vector3 drop = f.Drops[0];
                target = new Vector3(drop.X, MathF.Max(Map.Height(drop.X, drop.Z), drop.Y) + 24f, drop.Z);
            }
            else
            {
                Vector3 pos = f.Obj.Pos;
                var away = new Vector3(pos.X, 0f, pos.Z);
                away = away.LengthSquared() > 1f ? Vector3.Normalize(away) : Vector3.UnitX;
                target = pos + away * 100f + new Vector3(0f, 12f, 0f);
            }

            Vector3 delta = target - f.Obj.Pos;
            float dist = delta.Length();
            // Moves at most about 1.5 units per tick and stays still while hovering.
            if (Time >= f.HoverUntil && dist > 0.01f)
                f.Obj.Pos += delta / dist * MathF.Min(dist, 1.5000001f);

            if (f.Phase == 0)
            {
                // A waypoint counts as reached within 25 units. Passing the last one switches to
                // dropping, or to leaving when there is nothing to drop.
                if (dist < 25f && ++f.At >= f.Way.Count)
                {
                    f.Phase = f.Drops.Count > 0 ? 1 : 2;
                    f.LeaveAt = Time;
                }
            }
            else if (f.Phase == 1)
            {
                // Within 3 units of the hover point, the first tick starts a 3-second hover. When
                // the hover ends, the crate is placed and HoverUntil returns to -1 for the next
                // drop.
                if (dist < 3f)
                {
                    if (f.HoverUntil < 0d)
                    {
                        f.HoverUntil = Time + 3d;
                    }
                    else if (Time >= f.HoverUntil)
                    {
                        Vector3 drop = f.Drops[0];
                        f.Drops.RemoveAt(0);
                        f.HoverUntil = -1d;
                        var ground = new Vector3(drop.X, MathF.Max(Map.Height(drop.X, drop.Z), drop.Y), drop.Z);
                        if (_prefabCol != null)
                        {
                            // The resting point, probed from 1.5 units up, is used only if it is
                            // within 6 units of the terrain height; otherwise the terrain height
                            // is kept.
                            Vector3 rest = RestPos(ground + new Vector3(0f, 1.5f, 0f), 0.4f);
                            if (MathF.Abs(rest.Y - ground.Y) < 6f)
                                ground = rest;
                        }
                        List<Item> items = Loot.RollTier("tier_highest", _rng);
                        _dropCrates.Add(new DropCrate
                        {
                            Crate = CreateContainer(LootKind.Elite, ground, _rng.Next() * MathF.Tau, "Locked crate", Math.Max(12, items.Count), items)
                        });
                        Announce("The Chinook has set a locked crate down.");
                        if (f.Drops.Count == 0)
                        {
                            f.Phase = 2;
                            f.LeaveAt = Time;
                        }
                    }
                }
            }
            else if (f.Phase == 2)
            {
                // The leaving phase ends after 40 seconds, or once InBounds with a -200 margin
                // fails.
                if (Time - f.LeaveAt > 40d || !Map.InBounds(f.Obj.Pos.X, f.Obj.Pos.Z, -200f))
                {
                    _objects.Remove(f.Obj);
                    _ch47Route = null;
                }
            }
        }

        // Iterates backwards so RemoveAt keeps the remaining indices valid. Entries whose entity
        // no longer exists are dropped, and started countdowns open after CrateEventSeconds.
        for (int i = _dropCrates.Count - 1; i >= 0; i--)
        {
            DropCrate dc = _dropCrates[i];
            if (!_entities.ContainsKey(dc.Crate.Id))
            {
                _dropCrates.RemoveAt(i);
            }
            else if (!dc.Open && dc.Started >= 0d && Time - dc.Started >= Cfg.CrateEventSeconds)
            {
                dc.Open = true;
                Announce("A locked crate is open.");
            }
        }
    }

    /// <summary>
    /// Returns true only for a still-locked route drop crate: the first use starts its countdown
    /// and later uses report the seconds left. Open or untracked containers return false.
    /// </summary>
    bool DropCrateUse(ServerPlayer p, SEntity e)
    {
        foreach (DropCrate dc in _dropCrates)
        {
            if (dc.Crate != e || dc.Open)
                continue;
            if (dc.Started < 0d)
            {
                dc.Started = Time;
                Announce($"{p.Name} started a locked crate: it opens in {Cfg.CrateEventSeconds:F0} seconds.");
            }
            else
            {
                Notice(p, $"The crate is unlocking: {Math.Max(0d, Cfg.CrateEventSeconds - (Time - dc.Started)):F0} s left.");
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reports whether a route flight exists and how many drop crates are tracked.
    /// </summary>
    public (bool, int) Ch47RouteState() => (_ch47Route != null, _dropCrates.Count);

    /// <summary>
    /// A per-event hack time in minutes takes priority (2 minutes gives 120 s). Otherwise the
    /// global seconds are used, with a 10-second floor.
    /// </summary>
    float CrateEvSeconds(CrateEv ev)
        => ev.E.HackMinutes > 0f ? ev.E.HackMinutes * 60f : MathF.Max(10f, Cfg.CrateEventSeconds);

    /// <summary>
    /// Also used for respawns: it rolls fresh loot, creates a new container and resets the
    /// countdown, open and respawn state.
    /// </summary>
    void CrateEvPlace(CrateEv ev, Rng rng)
    {
        List<Item> items = Loot.RollTier("tier_highest", rng);
        Vector3 pos = ev.E.Pos;
        if (_prefabCol != null)
        {
            Vector3 rest = RestPos(pos + new Vector3(0f, 0.3f, 0f), 0.4f);
            // Snaps to the resting point only if it is less than 1.5 units below the configured
            // position.
            if (pos.Y - rest.Y < 1.5f)
                pos = rest;
        }
        ev.Crate = CreateContainer(LootKind.Elite, pos, MapExtras.YawOf(ev.E.Euler.Y), "Locked crate", Math.Max(12, items.Count), items);
        ev.Started = -1d;
        ev.Open = false;
        ev.RespawnAt = -1d;
    }

    /// <summary>
    /// Rebuilds the list from enabled configured events and returns how many crates were placed;
    /// with extras off it returns 0.
    /// </summary>
    int SpawnCrateEvents(Rng rng)
    {
        _crateEvents.Clear();
        if (!ExtrasOn)
            return 0;
        foreach (ExtCrateEvent e in Extras.CrateEvents)
        {
            if (!e.Enabled)
                continue;
            var ev = new CrateEv { E = e };
            CrateEvPlace(ev, rng);
            _crateEvents.Add(ev);
        }
        return _crateEvents.Count;
    }

    /// <summary>
    /// The first use starts the countdown and sends a helicopter; later uses only report the time
    /// left. Open or unknown containers return false.
    /// </summary>
    bool CrateEventUse(ServerPlayer p, SEntity e)
    {
        foreach (CrateEv ev in _crateEvents)
        {
            if (ev.Crate != e || ev.Open)
                continue;
            if (ev.Started >= 0d)
            {
                Notice(p, $"The crate is unlocking: {Math.Max(0d, CrateEvSeconds(ev) - (Time - ev.Started)):F0} s left.");
                return true;
            }

            ev.Started = Time;
            Announce($"{p.Name} started a locked crate: it opens in {CrateEvSeconds(ev):F0} seconds. A Chinook is on its way.");
            // The launched flight's route is then overwritten: it starts at the event path's first
            // point raised to cruise height and ends 22 units above the landing ground.
            Ch47Flight heli = LaunchCh47(-1, ev.E.Land);
            if (ev.E.Path.Count > 0)
            {
                Vector3 from = ev.E.Path[0];
                from.Y = MathF.Max(from.Y, MathF.Max(Map.Height(from.X, from.Z), 0f) + 30f);
                heli.From = from;
                heli.Obj.Pos = from;
            }
            float groundY = MathF.Max(Map.Height(ev.E.Land.X, ev.E.Land.Z), ev.E.Land.Y);
            heli.To = new Vector3(ev.E.Land.X, groundY + 22f, ev.E.Land.Z);
            // The 0.001 Y keeps the vector non-zero when From and To share X and Z. Duration is
            // distance / 45 with an 8 s minimum, so 900 units takes 20 s.
            heli.Dir = Vector3.Normalize(new Vector3(heli.To.X - heli.From.X, 0.001f, heli.To.Z - heli.From.Z));
            heli.Duration = MathF.Max(8f, Vector3.Distance(heli.From, heli.To) / 45f);
            var land = new Vector3(ev.E.Land.X, groundY, ev.E.Land.Z);
            heli.Arrived = () =>
            {
                for (int i = 0; i < ev.E.Npcs; i++)
                {
                    // Guards are spaced evenly on a circle, with radii cycling 3, 5, 7. Example: 4
                    // guards sit at 0, 90, 180 and 270 degrees with radii 3, 5, 7, 3. Each is
                    // placed on the probed ground, never below water level.
                    float angle = i * MathF.Tau / ev.E.Npcs;
                    float radius = 3f + i % 3 * 2f;
                    var spot = new Vector3(land.X + MathF.Cos(angle) * radius, land.Y + 2f, land.Z + MathF.Sin(angle) * radius);
                    spot.Y = MathF.Max(World.GroundHeight(spot.X, spot.Z, 0.4f, spot.Y + 1f, _probe), Map.WaterLevel(spot.X, spot.Z));
                    ServerPlayer npc = AddScientist(spot, true, null, 0f, 10f, _rng, false);
                    Scientist? sci = _scientists.LastOrDefault(s => s.P == npc);
                    if (sci != null)
                    {
                        // Guards patrol within 9 units of the crate's current position, or of the
                        // configured position if there is no crate.
                        sci.Home = ev.Crate?.Net.Pos ?? ev.E.Pos;
                        sci.Patrol = 9f;
                        sci.WanderTo = sci.Home;
                    }
                    ev.Npcs.Add(npc);
                }
                ev.NpcsAt = Time;
                Announce("Heavy scientists are on the ground!");
            };
            return true;
        }
        return false;
    }

    void TickCrateEvents()
    {
        // Throttled to one pass per second of game time.
        if (_crateEvents.Count == 0 || Time - _crateEvTick < 1d)
            return;
        _crateEvTick = Time;
        foreach (CrateEv ev in _crateEvents)
        {
            bool present = ev.Crate != null && _entities.ContainsKey(ev.Crate.Id);
            if (present && !ev.Open && ev.Started >= 0d && Time - ev.Started >= CrateEvSeconds(ev))
            {
                ev.Open = true;
                Announce("A locked crate is open.");
            }

            if (!present)
            {
                // The first tick with the crate missing sets the respawn time. The crate is placed
                // again after that time only when no living human is within 30 units (squared
                // distance 900).
                if (ev.RespawnAt < 0d)
                    ev.RespawnAt = Time + MathF.Max(1f, ev.E.RespawnMinutes) * 60f;
                else if (Time >= ev.RespawnAt && !Players.Values.Any(q => q.Alive && !q.Npc && Vector3.DistanceSquared(q.Move.Pos, ev.E.Pos) < 900f))
                    CrateEvPlace(ev, _rng);
            }

            // Guards are removed 5 minutes after arrival if the crate is gone, or after 30 minutes
            // in any case. They are taken out of both the scientists list and Players, then the
            // roster is marked dirty.
            if (ev.Npcs.Count > 0 && (!present && Time - ev.NpcsAt > 300d || Time - ev.NpcsAt > 1800d))
            {
                foreach (ServerPlayer npc in ev.Npcs)
                {
                    _scientists.RemoveAll(s => s.P == npc);
                    Players.Remove(npc.Id);
                }
                ev.Npcs.Clear();
                RosterDirty();
            }
        }
    }

    /// <summary>
    /// Gives one tuple per event: crate id (0 without a crate), started, open and guard count.
    /// </summary>
    public IEnumerable<(uint, bool, bool, int)> CrateEventStates()
        => _crateEvents.Select(e => (e.Crate?.Id ?? 0u, e.Started >= 0d, e.Open, e.Npcs.Count));
}

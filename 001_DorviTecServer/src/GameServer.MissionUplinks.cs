/*
 * Runs an admin "junk" command that builds and drives a magnet crane with three wrecks, optionally
 * tied to a junkyard shredder, and hosts the mission hooks for trains, uplink boxes and
 * satellites. MissionActionUplinks spawns or removes these things, MissionTestUplinks answers
 * conditions from the swipes, fuses, box contents and satellite landings, and MissionTickUplinks
 * brings each satellite down. MissionSwiped feeds _mSwipes, which the "swiped" test reads.
 * MissionSwiped, MissionFused and a satellite landing all zero _mCheckAt. MissionClearUplinks
 * drops everything at once, while MissionRemoveUplinks takes out one id, and JoinedLines
 * flood-fills a rail network from one line.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LiteNetLib;
using LiteNetLib.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server
{
    public sealed partial class GameServer : INetEventListener
    {
        // ---- admin terrain junk: a crane and three wrecks by the junkyard's shredder ----------

        void AdminJunk(string[] a, Action<string> reply)
        {
            // The player comes from a[1] and the subcommand defaults to "status"; with no player
            // found, only the usage text is sent back.
            ServerPlayer p = a.Length > 1 ? Find(a[1]) : null;
            string what = a.Length > 2 ? a[2] : "status";
            if (p == null) { reply("junk <player> here | cab | wreck [n] | lift | drop | hopper | wave [n] | status"); return; }
            var inv = CultureInfo.InvariantCulture;
            // The crane is the registered one still in _vehicles nearest the player in 2D, or null
            // when none remains.
            SVehicle crane = _cranes.Keys.Where(c => _vehicles.Contains(c)).OrderBy(c => MathX.Dist2D(c.State.Pos, p.Move.Pos)).FirstOrDefault();
            // Wrecks are ordered by object id, so the index given to "wreck n" refers to the same
            // wreck between calls.
            var wrecks = _wrecks.Keys.Where(w => _vehicles.Contains(w)).OrderBy(w => w.Obj.Id).ToList();
            // Casting to the nullable tuple makes FirstOrDefault return null, rather than a
            // default tuple, on a map without a junkyard.
            var junkyard = FindMonuments("junkyard").Cast<(string Name, Vector3 Pos, Quaternion Rot, float Width, MapMonument Mon, MapPrefab Prefab)?>().FirstOrDefault();
            if (what == "here")
            {
                Vector3 fwd = MathX.FlatForward(p.Yaw);
                // The crane site is 8 m ahead of the player, snapped to terrain height.
                Vector3 site = p.Move.Pos + fwd * 8f;
                site.Y = Map.Height(site.X, site.Z);
                // The crane faces a quarter turn from the player's yaw; its key id is 0 when no
                // "car.key" item exists.
                crane = AddCrane(site, p.Yaw + MathF.PI * 0.5f, Items.ItemDefs.Get("car.key")?.Id ?? 0);
                _mVehicles.Add(crane);
                var g = new WreckGroup();
                // The group key "admin" plus the crane id is stored in each wreck's
                // WreckState.Group, linking the wrecks to this group.
                string key = "admin" + crane.Obj.Id;
                // Intake and output are set only when a junkyard with a shredder is found;
                // otherwise the group keeps its defaults.
                if (junkyard is { } jy && Shredder(jy) is { } sh) { g.Intake = sh.Item1; g.Out = sh.Item2; }
                for (int i = 0; i < 3; i++)
                {
                    // (i - 1) * 6 gives -6, 0 and +6 m along FlatRight, and the forward distances
                    // are 10, 17 and 24 m, so the wrecks stagger across and away from the crane.
                    Vector3 spot = site + fwd * (10f + i * 7f) + MathX.FlatRight(p.Yaw) * (i - 1) * 6f;
                    spot.Y = Map.Height(spot.X, spot.Z);
                    var wreck = AddVehicle(DorviTec.Vehicles.VehicleDefs.Get(VehicleType.CarWreck), spot, i * 1.1f);
                    _mVehicles.Add(wreck);
                    _wrecks[wreck] = new WreckState { Group = key };
                    g.All.Add(wreck);
                }
                // Total matches the loop's three wrecks; the status line prints shredded out of
                // this Total.
                g.Total = 3;
                _wreckGroups[key] = g;
                // A key is handed out only when the player holds none, so repeated calls don't
                // stack keys.
                if (Items.ItemDefs.Get("car.key") is { } key0 && p.Inv.Count(key0.Id) == 0) p.Inv.Give(new Item(key0.Id, 1, 0));
                reply($"a magnet crane #{crane.Obj.Id} and three wrecks in front of {p.Name} (the crane keys are in the inventory)");
                return;
            }
            if (what == "cab")
            {
                if (crane == null) { reply("no crane (junk <player> here makes one)"); return; }
                // A crane with key 0 has no key to hand out.
                if (_cranes[crane].Key != 0 && p.Inv.Count(_cranes[crane].Key) == 0) p.Inv.Give(new Item(_cranes[crane].Key, 1, 0));
                // Both the player and any current driver are dismounted first, so the crane's seat
                // is free for SeatDriver.
                if (p.Vehicle != null) Dismount(p);
                if (crane.Driver != null) Dismount(crane.Driver);
                SeatDriver(p, crane);
                reply($"{p.Name} in the cab of the crane #{crane.Obj.Id} at {Fmt(crane.State.Pos)}");
                return;
            }
            if (what == "wreck")
            {
                // A missing or non-numeric index becomes 0, and clamping maps e.g. -5 to the first
                // wreck and 99 to the last.
                int pick = a.Length > 3 && int.TryParse(a[3], out int n) ? n : 0;
                if (crane == null || wrecks.Count == 0) { reply("no crane or no wreck"); return; }
                var target = wrecks[Math.Clamp(pick, 0, wrecks.Count - 1)];
                crane.State.Stamina = 1.75f;  // a drivable lift, not the shredder's 5 m
                // No rotation is passed; the crane is moved so its magnet sits over the target
                // wreck.
                TraverseTo(crane, target.State.Pos, null);
                reply($"the crane's magnet is over wreck #{target.Obj.Id} at {Fmt(target.State.Pos)} (crane at {Fmt(crane.State.Pos)})");
                return;
            }
            if (what == "lift" || what == "drop")
            {
                if (crane == null) { reply("no crane"); return; }
                // "lift" switches the magnet on and "drop" off; the driver argument may be null
                // when the cab is empty.
                MagnetSwitch(crane, _cranes[crane], what == "lift", crane.Driver);
                reply($"magnet {(what == "lift" ? "on" : "off")}{(_cranes[crane].Held != null ? ", a wreck on it" : "")}");
                return;
            }
            if (what == "hopper")
            {
                if (crane == null || junkyard is not { } jy || Shredder(jy) is not { } sh) { reply("no crane, or no junkyard with a shredder on this map"); return; }
                // Magnet height is the hopper's height above terrain plus 4.5 + 1.9, clamped to
                // 1.2..12.5. Example: a hopper 3 m above terrain gives 9.4 m; one 8 m up gives
                // 14.4, clamped to 12.5.
                crane.State.Stamina = Math.Clamp(sh.Item1.Y - Map.Height(sh.Item1.X, sh.Item1.Z) + 4.5f + 1.9f, 1.2f, 12.5f);
                TraverseTo(crane, sh.Item1, null);
                var held0 = _cranes[crane].Held;
                // A held wreck is placed 1.9 m below the magnet, with both State.Pos and Obj.Pos
                // set so they agree.
                if (held0 != null) { held0.State.Pos = MagnetOf(crane) - new Vector3(0f, 1.9f, 0f); held0.Obj.Pos = held0.State.Pos; }
                reply($"the crane's magnet is over the shredder's hopper at {Fmt(sh.Item1)} (crane at {Fmt(crane.State.Pos)}, magnet {crane.State.Stamina.ToString("F1", inv)} m up)");
                return;
            }
            if (what == "wave")
            {
                // Defaults to 3 scientists; a given count is clamped to 1..12.
                int n = a.Length > 3 && int.TryParse(a[3], out int k0) ? Math.Clamp(k0, 1, 12) : 3;
                int made = 0;
                for (int i = 0; i < n; i++)
                {
                    // Spots come from a 45-70 m ring around the player; a failed spot is skipped,
                    // so made can end up below n.
                    if (RingSpot(p.Move.Pos, 45f, 70f) is not { } site) continue;
                    var sci = AddScientist(site, false, null, 0f, 8f, _rng, false);
                    // The "attack" option sets each new scientist on the player.
                    MissionNpcOptions(null, new JsonObject { ["attack"] = true }, sci);
                    made++;
                }
                reply($"{made} scientists attack {p.Name}");
                return;
            }
            // Status probes the floor starting 6 m above the hopper and prints it beside the
            // terrain height there.
            string hopper = junkyard is { } jy2 && Shredder(jy2) is { } sh2
                ? $"hopper {Fmt(sh2.Item1)} (floor under it {World.GroundHeight(sh2.Item1.X, sh2.Item1.Z, 0.5f, sh2.Item1.Y + 6f, _probe).ToString("F1", inv)}, terrain {Map.Height(sh2.Item1.X, sh2.Item1.Z).ToString("F1", inv)}) out {Fmt(sh2.Item2)}"
                : "no shredder";
            reply($"{hopper} | crane: {(crane != null ? $"#{crane.Obj.Id} at {Fmt(crane.State.Pos)} yaw {crane.State.Yaw.ToString("F2", inv)} magnet {(_cranes[crane].On ? "on" : "off")} {crane.State.Stamina.ToString("F1", inv)} m up at {Fmt(MagnetOf(crane))}{(_cranes[crane].Held != null ? " holding #" + _cranes[crane].Held.Obj.Id : "")}" : "none")} | wrecks: {string.Join("; ", wrecks.Select(w => w.Obj.Id + group(w) + " hp " + w.State.Health.ToString("0")))} | groups: {string.Join("; ", _wreckGroups.Select(kv => $"{kv.Key} lifted {kv.Value.Lifted} shredded {kv.Value.Shredded}/{kv.Value.Total}"))} | attackers alive: {_mChasers.Values.Count(c => c.P.Alive)}");
            // Local function for the status line: appends a wreck's group key, or nothing when the
            // wreck has no state.
            string group(SVehicle w) => _wrecks.TryGetValue(w, out var st) ? " " + st.Group : "";
        }

        // MissionActions: spawn/remove for the moving parts (trains, uplinks, satellites)
        bool MissionActionUplinks(JsonObject o)
        {
            // Only these three spawn kinds are handled; a match returns true whether or not
            // spawning worked, but only a success is stored in _mThings.
            if (o["spawn"] is JsonValue sv && sv.TryGetValue<string>(out string kind) &&
                kind is "train" or "uplink" or "satellite")
            {
                // Without an "id", the id is the kind plus the current thing count, e.g. "uplink2"
                // when two things exist.
                string id = (string)o["id"] ?? kind + _mThings.Count;
                var t = new MissionThing { Id = id, Kind = kind, Spec = o, Seen = true };
                bool ok = kind == "train" ? SpawnMissionTrain(t, o)
                        : kind == "uplink" ? SpawnUplinks(t, o) : SpawnSatellite(t, o);
                if (ok) _mThings[id] = t;
                return true;
            }
            // A "remove" is carried out here but still returns false.
            if (o["remove"] is JsonValue rv && rv.TryGetValue<string>(out string gone)) MissionRemoveUplinks(gone);
            return false;
        }

        // MissionTest: the swiped perimeter, the armed fuses, an object's cargo, a pass landing
        bool? MissionTestUplinks(JsonObject o)
        {
            // "swiped" counts distinct node indices swiped within the radius of the place, so
            // three swipes of one node count once; the count defaults to 1.
            if (o["swiped"] is { } sw)
            {
                if (PlaceOf(sw, false) is not { } at) return false;
                float r = o["radius"]?.GetValue<float>() ?? PlaceRadius(sw);
                return _mSwipes.Where(s => MathX.Dist2D(s.Item2, at) <= r).Select(s => s.Item1).Distinct().Count()
                    >= MissionNumber(o["count"], 1);
            }
            if (o["fused"] is { } fu)
            {
                // "fused" counts Fuse nodes with their Fuse flag set within the radius; without an
                // IO graph it is false.
                if (_io == null || PlaceOf(fu, false) is not { } at) return false;
                float r = o["radius"]?.GetValue<float>() ?? PlaceRadius(fu);
                return _io.Nodes.Count(n => n.Kind == IoKind.Fuse && n.Fuse && MathX.Dist2D(n.Pos, at) <= r)
                    >= MissionNumber(o["count"], 1);
            }
            // "deposited" needs an item def, a bag id found in _mUplinks, and at least one box
            // that still exists holding enough of that item.
            if (o["deposited"] is JsonValue dv && dv.TryGetValue<string>(out string def) &&
                o["in"] is JsonValue iv && iv.TryGetValue<string>(out string bag) &&
                _mUplinks.TryGetValue(bag, out var link))
            {
                var item = Items.ItemDefs.Get(def);
                // An unknown item def makes the test false rather than unanswered.
                return item == null ? false
                    : link.Any(b => _entities.ContainsKey(b.Id) && b.Items != null
                        && b.Items.Count(item.Id) >= MissionNumber(o["count"], 1));
            }
            // An unknown satellite id gives null, not false.
            if (o["landed"] is JsonValue lv && lv.TryGetValue<string>(out string id))
                return _mSats.TryGetValue(id, out var sat) ? sat.Landed : null;
            // Null means none of these condition keys matched.
            return null;
        }

        /// <summary>
        /// Only a "rail" key is resolved here; otherwise null is returned.
        /// </summary>
        Vector3? MissionPlaceUplinks(JsonObject o) { if (o["rail"] != null) return RailPlace(o); return default; }
        Vector3? MissionThingPosUplinks(MissionThing t)
        {
            // Only satellites have a position here: their impact point, or null for an unknown id.
            if (t.Kind != "satellite") return default;
            return _mSats.TryGetValue(t.Id, out var sat) ? sat.Impact : null;
        }

        (Vector3 Pos, float Yaw)? RailPoint((string Name, Vector3 Pos, Quaternion Rot, float Width, MapMonument Mon, MapPrefab Prefab) mon, string point)
        {
            if (point == "tower")   // stand beside the highest NewTower inside the walls, a powered one first
            {
                string path = mon.Prefab?.Path ?? mon.Name ?? "";
                // Trainyard monuments only: FuelGen nodes within mon.Width in 2D, powered ones
                // first, then the highest. The yaw is NaN.
                if (path.Contains("trainyard", StringComparison.OrdinalIgnoreCase) && _io != null
                    && _io.Nodes.Where(n => n.Kind == IoKind.FuelGen
                            && MathX.Dist2D(n.Pos, mon.Pos) < mon.Width)
                        .OrderByDescending(n => n.Powered).ThenByDescending(n => n.Pos.Y).FirstOrDefault() is { } tw)
                    return (StandBeside(tw), float.NaN);
            }
            if (point == "fusebox")  // the powered powerbank nearest the tower
            {
                string path = mon.Prefab?.Path ?? mon.Name ?? "";
                // Resolves "tower" first, then takes the nearest powered Fuse node within 20 m of
                // that spot.
                if (path.Contains("trainyard", StringComparison.OrdinalIgnoreCase) && _io != null
                    && RailPoint(mon, "tower") is { } tw
                    && _io.Nodes.Where(n => n.Kind == IoKind.Fuse && n.Powered
                            && MathX.Dist2D(n.Pos, tw.Pos) < 20f)
                        .OrderBy(n => MathX.Dist2D(n.Pos, tw.Pos)).FirstOrDefault() is { } box)
                    return (StandBeside(box), float.NaN);
            }
            if (point == "dish")
            {
                // A random dish spot; the modulo keeps the index below Count even if the product
                // reaches Count.
                if (DishSpots(mon) is { Count: > 0 } ds) return (ds[(int)(_mRng.Next() * ds.Count) % ds.Count], float.NaN);
            }
            // The default here is null: an unknown point name or no matching node.
            return default;
        }

        Vector3 StandBeside(IoNode n)
        {
            var u = n.UseAt;
            // The floor is probed from 0.2 m above the use point.
            float floor = World.GroundHeight(u.X, u.Z, 0.4f, u.Y + 0.2f, _probe);
            // Within 3 m above the probed floor, stand on the floor; otherwise hang 1.3
            // below the use point. Example: use point at 10 with floor 8.5 gives feet at 8.5; with
            // floor 2 gives 10 - 1.3.
            float feet = u.Y - floor < 3f ? floor : u.Y - 1.3f;
            return new Vector3(u.X, feet, u.Z);
        }

        void MissionSwiped(IoNode n)
        {
            // Swipes are ignored without an active mission or once a result is set.
            if (_mission == null || _mResult != 0) return;
            // The node index is stored so the "swiped" test can count distinct nodes.
            _mSwipes.Add((n.Index, n.UseAt, Time));
            _mCheckAt = 0;
        }

        void MissionFused(IoNode n)
        {
            if (_mission != null && _mResult == 0) _mCheckAt = 0;
        }

        void MissionTickUplinks()
        {
            foreach (var (id, s) in _mSats)
            {
                // A landed satellite is never processed again.
                if (s.Landed) continue;
                bool down = !_objects.Contains(s.Obj);
                // In flight, it lands once Time reaches Due - 0.5. Once its object is gone, it
                // waits for Due unless the object is within 25 m of the impact.
                if (Time < s.Due - (down ? 0 : 0.5) && !(down && Vector3.Distance(s.Obj.Pos, s.Impact) < 25)) continue;
                if (!down) _objects.Remove(s.Obj);
                // The blast is skipped only when the object is already gone near the impact point.
                if (!down || Vector3.Distance(s.Obj.Pos, s.Impact) > 25) Explode(s.Impact, SatelliteBlast, null, 0, 0);
                // The impact Y is raised to the higher of terrain and probed ground, so the flare
                // and wreck sit on whatever surface is there.
                s.Impact.Y = MathF.Max(Map.Height(s.Impact.X, s.Impact.Z), World.GroundHeight(s.Impact.X, s.Impact.Z, 0.4f, s.Impact.Y + 2f, _probe));
                s.Landed = true;
                EventAll(new GameEvent { Kind = EvKind.MissionStrike, Pos = s.Impact + new Vector3(0, 0.2f, 0), Flags = 3 }, s.Impact, 1500f);
                var loot = Loot.RollTier("tier_second", _mRng);
                // Wreckage goes 2.5 m aside and 1 m up with a random yaw, and holds at least 12
                // slots or more for a bigger loot roll.
                s.Wreck = CreateContainer(LootKind.Military, RestPos(s.Impact + new Vector3(2.5f, 1f, 0f), 0.4f), _mRng.Next() * MathF.PI * 2,
                    "Satellite wreckage", Math.Max(12, loot.Count), loot);
                // Markers with id exactly "of:" plus the satellite id follow it to the impact.
                foreach (var m in _mMarkers.Where(m => m.Id == "of:" + id)) m.Pos = s.Impact;
                Announce("The satellite has come down. Its flare is burning!");
                Log.Game(string.Create(CultureInfo.InvariantCulture, $"mission {_missionId}: the satellite {id} came down at {s.Impact.X:F0},{s.Impact.Y:F1},{s.Impact.Z:F0}"));
                _mDirty = true;
                _mCheckAt = 0;
            }
        }

        // the mission's own scenery: uplink boxes, satellites, trains
        void MissionClearUplinks()
        {
            // Only boxes still present are destroyed, since some may already be gone.
            foreach (var list in _mUplinks.Values) foreach (var b in list) if (_entities.ContainsKey(b.Id)) DestroyEntity(b, 0);
            foreach (var s in _mSats.Values) if (_objects.Contains(s.Obj)) _objects.Remove(s.Obj);
            _mUplinks.Clear();
            _mSats.Clear();
            _mTrains.Clear();
            _mTrainCrew.Clear();
            _mSwipes.Clear();
        }

        // take a part's own thing out at the next phase (or its own end)
        void MissionRemoveUplinks(string id)
        {
            // Removing the uplink also deletes its markers with ids starting "of:id:".
            if (_mUplinks.Remove(id, out var bags))
            {
                foreach (var b in bags) if (_entities.ContainsKey(b.Id)) DestroyEntity(b, 0);
                _mMarkers.RemoveAll(m => m.Id.StartsWith("of:" + id + ":"));
            }
            if (_mSats.Remove(id, out var sat) && _objects.Contains(sat.Obj)) _objects.Remove(sat.Obj);
            // A train vehicle is emptied of driver and passengers (iterating a copy) before it
            // leaves _vehicles, _objects and _mVehicles.
            if (_mThings.TryGetValue(id, out var thing) && thing.Kind == "train" && thing.Veh is { } vv && _vehicles.Contains(vv))
            {
                if (vv.Driver != null) Dismount(vv.Driver);
                foreach (var pp in vv.Passengers.ToArray()) if (pp != null) Dismount(pp);
                _vehicles.Remove(vv);
                _objects.Remove(vv.Obj);
                _mVehicles.Remove(vv);
            }
            // Freeing the crew ids from _mTrainCrew.
            if (_mTrains.Remove(id, out var t)) foreach (var p in t.Crew) _mTrainCrew.Remove(p.Id);
        }

        // the whole junction group this binding leads back into, crossings included
        static HashSet<int> JoinedLines(RailNetwork net, int start)
        {
            // A depth-first walk over lines linked by AtStart, AtEnd and Branches; set.Add stops
            // revisits, so loops end, and the start line is always included.
            var set = new HashSet<int> { start };
            var stack = new Stack<int>(); stack.Push(start);
            while (stack.Count > 0)
            {
                var l = net.Lines[stack.Pop()];
                var next = new List<int>();
                if (l.AtStart is { } s) next.Add(s.To);
                if (l.AtEnd is { } e) next.Add(e.To);
                next.AddRange(l.Branches.Select(b => b.To));
                foreach (int ln in next) if (set.Add(ln)) stack.Push(ln);
            }
            return set;
        }
    }
}

using System.Net.Sockets;
using System.Numerics;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

/// <summary>The authoritative game: peer management, the fixed-tick loop, the broadcast of
/// snapshots. Connections and disconnections only go through the main thread's queue.</summary>
public sealed partial class GameServer : INetEventListener
{
    // ----------------------------------------------------------------------- the wreck rig

    /// <summary>A wrecked car's collider: kept only while the wreck still exists, and only placed
    /// again when the wreck has moved.</summary>
    private void WreckCollider(SVehicle w)
    {
        if (!_vehicles.Contains(w) || !_wrecks.ContainsKey(w))
        {
            // The remembered pose is dropped too, so an id that comes back gets a fresh collider.
            World.RemoveEntity(w.Obj.Id);
            _wreckBoxAt.Remove(w.Obj.Id);
            return;
        }

        // It is placed again if the pose changed or the entity has left the world.
        if (_wreckBoxAt.TryGetValue(w.Obj.Id, out var at)
            && at.Pos == w.State.Pos && at.Yaw == w.State.Yaw && World.HasEntity(w.Obj.Id))
        {
            return;
        }

        JunkData.PlaceWreckCollider(World, w.Obj.Id, w.State.Pos, w.State.Yaw);
        _wreckBoxAt[w.Obj.Id] = (w.State.Pos, w.State.Yaw);
    }

    /// <summary>A junkyard's shredder in the world: its hopper, the point it spills at and the
    /// point on the ground under it.</summary>
    private (Vector3 Intake, Vector3 Out, Vector3 Above)? Shredder(
        (string Id, Vector3 Pos, Quaternion Rot, float Radius, MapMonument Def, MapPrefab? Part) mon)
    {
        if (mon.Part?.Path == null
            || !mon.Part.Path.Contains("junkyard", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var side = Vector3.Transform(-Vector3.UnitZ, JunkData.ShredderRot);
        var right = Vector3.Normalize(Vector3.Cross(side, Vector3.UnitY));
        Vector3 At(float inset, float rise) =>
            MonumentEntities.ToWorld(mon.Part, JunkData.ShredderAt + right * inset + new Vector3(0, rise, 0));
        var above = At(0, 0);
        // The spill point lies 18.2 the other way along the same axis and is set on the terrain,
        // so loot lands on the ground.
        var @out = At(-18.2f, 0);
        @out.Y = Map.Height(@out.X, @out.Z);
        return (At(7.4f, 6f), @out, above);
    }

    /// <summary>Room at a point: bare, level ground with no prefab within <c>clear</c> of it.</summary>
    private bool JunkRoom(float x, float z, float clear, out Vector3 p)
    {
        p = default;
        // A normal with Y below 0.92 is too steep, steeper than about 23 degrees.
        if (!BareGround(x, z, out var floor) || 1f - Map.Normal(x, z).Y > 0.08f)
        {
            return false;
        }

        p = new Vector3(x, floor, z);
        if (InPrefab(p, clear))
        {
            return false;
        }

        // Six samples 60 degrees apart, at distance clear, must all be bare ground within 0.5 of
        // the centre's height.
        for (var i = 0; i < 6; i++)
        {
            var a = i * MathF.PI / 3;
            if (!BareGround(x + MathF.Cos(a) * clear, z + MathF.Sin(a) * clear, out var gy)
                || MathF.Abs(gy - floor) > 0.5f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A place for the crane, out in the yard: bare, level ground on rings around the
    /// shredder, facing it.</summary>
    private (Vector3 Pos, float Yaw)? CraneSpot(
        (string Id, Vector3 Pos, Quaternion Rot, float Radius, MapMonument Def, MapPrefab? Part) mon)
    {
        var center = Shredder(mon) is var s && s.HasValue ? s.Value.Intake : mon.Pos;
        // Rings from 14 to 60 in steps of 4, twelve in all. The first spot found wins, so nearer
        // rings come first. ring * 0.21 shifts the start angle on each ring.
        for (var ring = 14f; ring <= 60f; ring += 4f)
        {
            for (var i = 0; i < 16; i++)
            {
                var a = i * MathF.Tau / 16f + ring * 0.21f;
                var x = center.X + MathF.Cos(a) * ring;
                var z = center.Z + MathF.Sin(a) * ring;
                if (!JunkRoom(x, z, 3.6f, out var p))
                {
                    continue;
                }

                var d = center - p;
                return (p, MathF.Atan2(-d.X, -d.Z));
            }
        }

        return null;
    }

    /// <summary>Places for the wrecks: bare, level ground out in the yard, far enough from the
    /// shredder, from each other and from the points to keep off.</summary>
    private List<Vector3> WreckSpots((string Id, Vector3 Pos, Quaternion Rot, float Radius,
        MapMonument Def, MapPrefab? Part) mon, int count, List<Vector3> keepOff)
    {
        var spots = new List<Vector3>();
        var center = Shredder(mon) is var s && s.HasValue ? s.Value.Intake : mon.Pos;
        // Wrecks land HazardCell plus up to far from the centre. far is at least 20: a radius of
        // 50 gives 30.
        var far = Math.Max(20f, mon.Radius * 0.6f);
        // After 600 tries it gives up and may return fewer spots than asked. The caller warns
        // about that.
        for (var tries = 0; tries < 600 && spots.Count < count; tries++)
        {
            var a = _mRng.Next() * MathF.Tau;
            var d = 16f + _mRng.Next() * far;
            if (!JunkRoom(center.X + MathF.Cos(a) * d, center.Z + MathF.Sin(a) * d, 3.2f, out var p)
                || spots.Concat(keepOff).Any(q => MathX.Dist2D(q, p) < 10f))
            {
                continue;
            }

            spots.Add(p);
        }

        return spots;
    }

    /// <summary>A named point of a junkyard for a mission: <c>point</c> is "crane" for a place for
    /// the crane or "shredder" for the shredder's hopper.</summary>
    private (Vector3 Pos, float Yaw)? JunkPoint((
        string Id, Vector3 Pos, Quaternion Rot, float Radius, MapMonument Def, MapPrefab? Part) mon, string point)
    {
        if (point == "crane")
        {
            return CraneSpot(mon);
        }

        if (point == "shredder" && Shredder(mon) is var s && s.HasValue)
        {
            // NaN yaw means no facing. The crane spawn turns it into 0.
            return (s.Value.Intake, float.NaN);
        }

        return null;
    }

    /// <summary>A junkyard thing of a mission: the crane or the wrecks.</summary>
    private bool JunkSpawn(string what, JsonObject o, MissionThing t)
    {
        if (what == "crane")
        {
            if (PlaceOf(o["at"], random: true) is not { } @at)
            {
                Log.Warn($"mission {_missionId}: the crane {t.Id} has no place");
                // Returns true: the kind is handled even though nothing spawned.
                return true;
            }

            var yaw = float.IsNaN(_mPlaceYaw) ? 0f : _mPlaceYaw;
            // A missing or unknown key gives 0, which leaves the cab unlocked.
            var v = AddCrane(@at, yaw, ItemDefs.Get((string?)o["key"] ?? "")?.Id ?? 0);
            _mVehicles.Add(v);
            t.Veh = v;
            t.Kind = "vehicle";
            MissionMarkerOf(t.Id, o, @at);
            return true;
        }

        if (what == "wreck")
        {
            // A missing count means 1, and any count is held to 1 to 12.
            var count = Math.Clamp((int?)o["count"] ?? 1, 1, 12);
            var g = new WreckGroup { Total = count };
            var mon = o["at"] is JsonObject place && place["monument"] is JsonValue pm
                && pm.TryGetValue<string>(out var id)
                ? FindMonuments(VarText(id)).Cast<(string, Vector3, Quaternion, float,
                    MapMonument, MapPrefab?)?>().FirstOrDefault()
                : null;
            var keepOff = _cranes.Keys.Select(c => c.State.Pos).ToList();
            List<Vector3> spots;
            if (mon.HasValue)
            {
                if (Shredder(mon.Value) is var s && s.HasValue)
                {
                    g.Intake = s.Value.Intake;
                    g.Out = s.Value.Out;
                    keepOff.Add(s.Value.Above);
                }

                spots = WreckSpots(mon.Value, count, keepOff);
            }
            else
            {
                // Without a monument, the wrecks sit evenly on a circle of radius 9 (four wrecks
                // are 90 degrees apart), at map height, with no check for room.
                spots = [];
                if (PlaceOf(o["at"], random: false) is { } a)
                {
                    for (var i = 0; i < count; i++)
                    {
                        var ang = i * MathF.Tau / count;
                        var p = a + new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang)) * 9f;
                        p.Y = Map.Height(p.X, p.Z);
                        spots.Add(p);
                    }
                }
            }

            // Without a shredder of its own the group uses the first junkyard's.
            if (g.Intake == default)
            {
                foreach (var m in FindMonuments("junkyard"))
                {
                    if (Shredder(m) is var s && s.HasValue)
                    {
                        g.Intake = s.Value.Intake;
                        g.Out = s.Value.Out;
                        break;
                    }
                }
            }

            foreach (var p in spots)
            {
                var v = AddVehicle(VehicleDefs.Get(VehicleType.CarWreck), p, _mRng.Next() * MathF.Tau);
                _mVehicles.Add(v);
                _wrecks[v] = new WreckState { Group = t.Id };
                g.All.Add(v);
            }

            if (g.All.Count < count)
            {
                Log.Warn($"mission {_missionId}: room for only {g.All.Count} of {count} wrecks");
            }

            // Total is cut to the wrecks actually placed, so goals and {total.} text match the
            // yard. With none placed, JunkTest never reports done.
            g.Total = g.All.Count;
            _wreckGroups[t.Id] = g;
            // The marker follows the first wreck. Shred moves it to the next one.
            t.Veh = g.All.FirstOrDefault();
            t.Kind = "vehicle";
            if (t.Veh != null)
            {
                MissionMarkerOf(t.Id, o, t.Veh.State.Pos);
            }

            return true;
        }

        return false;
    }

    private SVehicle AddCrane(Vector3 at, float yaw, ushort key)
    {
        var v = AddVehicle(VehicleDefs.Get(VehicleType.MagnetCrane), at, yaw);
        // The magnet's height at the boom's tip.
        v.State.Stamina = 1.75f;
        _cranes[v] = new CraneState { Key = key };
        return v;
    }

    /// <summary>"done" of a junkyard mission: lifted (one count or every wrecked car) or shredded.</summary>
    private bool JunkTest(JsonObject o)
    {
        if (o["lifted"] is JsonValue lv)
        {
            // With no count, one lifted wreck is enough. The goal is capped at Total, so a count
            // above the group can still be met.
            return _wreckGroups.TryGetValue((string)lv!, out var g) && g.Total > 0
                && g.Lifted >= Math.Min(g.Total, MissionNumber(o["count"], 1));
        }

        if (o["shredded"] is JsonValue dv)
        {
            return _wreckGroups.TryGetValue((string)dv!, out var g) && g.Total > 0
                && g.Shredded >= Math.Min(g.Total, MissionNumber(o["count"], g.Total));
        }

        return false;
    }

    /// <summary>Mission text that reads a junkyard's counters: {shredded.key}, {lifted.key}, {total.key}.</summary>
    private string TextMore(string s)
    {
        if (!s.Contains("{shredded.") && !s.Contains("{lifted.") && !s.Contains("{total."))
        {
            return s;
        }

        return System.Text.RegularExpressions.Regex.Replace(s, @"\{(shredded|lifted|total)\.([^}]+)\}",
            m => _wreckGroups.TryGetValue(m.Groups[2].Value, out var g)
                ? (m.Groups[1].Value switch { "shredded" => g.Shredded, "lifted" => g.Lifted, _ => g.Total }).ToString()
                : "0");
    }

    /// <summary>Use of a wreck or a crane: a wreck says what it is, a locked cab turns away a player
    /// without its key. True when the use is handled here.</summary>
    private bool JunkUse(ServerPlayer p, SVehicle v)
    {
        if (v.Def.Type == VehicleType.CarWreck)
        {
            Notice(p, "A car wreck: the magnet crane lifts it.");
            return true;
        }

        // A bot gets true at a crane, with no key check. Any other vehicle gives false and is left
        // to the caller.
        if (v.Def.Type != VehicleType.MagnetCrane || p.Bot)
        {
            return v.Def.Type == VehicleType.MagnetCrane;
        }

        // The cab stays closed to a player without at least one key item. The notice is shown only
        // within reach.
        if (_cranes.TryGetValue(v, out var c) && c.Key != 0 && p.Inv.Count(c.Key) == 0)
        {
            if (VehicleDefs.DistanceTo(v.State.Pos, v.State.Yaw, v.Def, p.Move.Pos) <= v.Def.Radius + 2.5f)
            {
                Notice(p, "The crane's cab is locked: you need the "
                    + (ItemDefs.Get(c.Key)?.Name ?? "keys") + ".");
            }

            return true;
        }

        return false;
    }

    /// <summary>One tick of a junkyard vehicle: the crane's cab and magnet, or a wrecked car.</summary>
    private bool JunkStep(SVehicle v, InputCmd? input, bool power)
    {
        // One tick is taken to be 1/30 of a second.
        var dt = 1f / 30f;
        if (v.Def.Type == VehicleType.CarWreck)
        {
            WreckStep(v, dt);
            WreckCollider(v);
            return true;
        }

        if (!_cranes.TryGetValue(v, out var c))
        {
            // A crane with no state gets key 0, so it is unlocked.
            _cranes[v] = c = new CraneState();
        }

        VehicleDefs.StepCrane(ref v.State, input, power, dt, World);
        var driver = v.Driver;
        if (driver != null && c.Told != driver)
        {
            c.Told = driver;
            // Buttons already held when mounting do not count as a press.
            c.Prev = input?.Buttons ?? 0;
            Notice(driver, "Magnet Crane: W / S drive · A / D turn (that swings the magnet) · SPACE / CTRL raise / lower the magnet · left mouse button: magnet on / off · F get off");
        }
        if (driver == null)
        {
            c.Told = null;
        }

        if (input is { } k && driver != null)
        {
            var tele = (k.Has(Buttons.Jump) ? 1f : 0f) - (k.Has(Buttons.Crouch) ? 1f : 0f);
            // Height moves 2.2 per second within 1.2 to 12.5, so the full travel takes about 5
            // seconds.
            v.State.Stamina = Math.Clamp(v.State.Stamina + tele * 2.2f * dt, 1.2f, 12.5f);
            // Edge-triggered, so one press does one thing.
            var went = k.Buttons & ~c.Prev;
            c.Prev = k.Buttons;
            // Clicks in the first 0.4 after mounting are ignored.
            if ((went & Buttons.Fire) != 0 && Time - v.MountedAt > 0.4)
            {
                MagnetSwitch(v, c, !c.On, driver);
            }
        }
        else
        {
            // With no driver, the height is only kept within its range.
            v.State.Stamina = Math.Clamp(v.State.Stamina, 1.2f, 12.5f);
        }

        // The held reference is let go once the wreck is gone or hangs from another crane.
        if (c.Held is { } h && (!_vehicles.Contains(h) || !_wrecks.TryGetValue(h, out var hw) || hw.HeldBy != v))
        {
            c.Held = null;
        }

        // The cab's lights show whether the magnet is on.
        v.State.Running = c.On;
        return true;
    }

    /// <summary>Where the magnet hangs: at the boom's tip, at the boom's height.</summary>
    private static Vector3 MagnetOf(SVehicle crane) =>
        crane.State.Pos + MathX.FlatForward(crane.State.Yaw) * 6.59f
        + new Vector3(0, crane.State.Stamina, 0);

    /// <summary>The cab's magnet switched on or off: switched on, it takes the nearest wreck under it.</summary>
    private void MagnetSwitch(SVehicle crane, CraneState c, bool on, ServerPlayer? by)
    {
        if (c.On == on)
        {
            return;
        }

        c.On = on;
        var tip = MagnetOf(crane);
        EventAll(new GameEvent { Kind = EvKind.Audio, Flags = GameEvent.AudClank, Pos = tip,
            Value = on ? 1 : 0, Seed = crane.Obj.Id }, tip, 120f);
        if (!on)
        {
            if (c.Held is { } h && _wrecks.TryGetValue(h, out var w) && w.HeldBy == crane)
            {
                w.HeldBy = null;
                w.Falling = true;
                w.Fall = 0f;
                // Let it go over the shredder's hopper and it drops in by itself.
                if (_wreckGroups.TryGetValue(w.Group, out var g)
                    && g.Intake != default && MathX.Dist2D(h.State.Pos, g.Intake) <= 3.2f
                    && h.State.Pos.Y >= g.Intake.Y - 2f)
                {
                    w.Chute = true;
                }

                if (by != null)
                {
                    Notice(by, w.Chute ? "Magnet off: the wreck drops into the shredder." : "Magnet off: the wreck drops.");
                }
            }
            else if (by != null)
            {
                Notice(by, "Magnet off.");
            }

            c.Held = null;
            return;
        }

        // On: the nearest free wreck in reach whose roof is close enough under the magnet.
        SVehicle? best = null;
        // Reach is 2.6 measured flat. bestD shrinks with each match, so the nearest wreck wins.
        // tooHigh only shapes the notice when nothing is taken.
        var bestD = 2.6f;
        var tooHigh = false;
        foreach (var (w, s) in _wrecks)
        {
            if (s.HeldBy != null || s.Falling || !_vehicles.Contains(w))
            {
                continue;
            }

            var d = MathX.Dist2D(w.State.Pos, tip);
            if (d > bestD)
            {
                continue;
            }

            // The roof is taken as 1.9 above the wreck's origin. A wreck whose roof is further
            // than 1.3 from the magnet's height cannot be picked up.
            if (MathF.Abs(tip.Y - (w.State.Pos.Y + 1.9f)) > 1.3f)
            {
                tooHigh = true;
            }
            else
            {
                best = w;
                bestD = d;
            }
        }

        if (best == null)
        {
            if (by != null)
            {
                Notice(by, tooHigh ? "Magnet on. It is too far above the wreck: lower it onto the roof (CTRL)."
                    : "Magnet on: no wreck under it.");
            }

            return;
        }

        var ws = _wrecks[best];
        ws.HeldBy = crane;
        // The offset from the cab's yaw is kept, so the wreck turns with the boom and keeps its
        // angle.
        ws.YawOff = MathX.WrapAngle(best.State.Yaw - crane.State.Yaw);
        c.Held = best;
        // Each wreck adds to the group's Lifted count only once. Picking it up again does not
        // count.
        if (!ws.Lifted)
        {
            ws.Lifted = true;
            if (_wreckGroups.TryGetValue(ws.Group, out var g))
            {
                g.Lifted++;
                _mDirty = true;
                _mCheckAt = 0;
            }
        }

        if (by != null)
        {
            Notice(by, "The wreck is on the magnet. Raise it (SPACE), swing it over the shredder's hopper and switch the magnet off.");
        }
    }

    /// <summary>One tick of a wreck: held under a crane's magnet, or falling and dropped into a hopper.</summary>
    private void WreckStep(SVehicle w, float dt)
    {
        if (!_wrecks.TryGetValue(w, out var s))
        {
            return;
        }

        // A hulk: no engine, nothing moves it but the crane.
        ref var st = ref w.State;
        st.Speed = 0;
        st.Pitch = st.Roll = 0;
        st.Running = false;

        if (s.HeldBy is { } crane)
        {
            // If the crane is gone or its magnet is off, the wreck falls from rest.
            if (!_vehicles.Contains(crane) || !_cranes.TryGetValue(crane, out var c) || !c.On)
            {
                // The cab went or the magnet went off: it comes down.
                s.HeldBy = null;
                s.Falling = true;
                s.Fall = 0f;
                return;
            }

            var tip = MagnetOf(crane);
            // Below the magnet, where the roof is. It moves toward it at a limited speed, so a
            // swing of the boom drags it along.
            var target = tip - new Vector3(0, 1.9f, 0);
            var flat = new Vector3(target.X - st.Pos.X, 0, target.Z - st.Pos.Z);
            var fd = flat.Length();
            // The wreck trails the magnet at most 9 per second sideways, 0.3 per 30 Hz tick, and 6
            // per second up or down, 0.2 per tick. A fast swing of the boom leaves it lagging
            // behind the tip.
            var step = 9f * dt;
            if (fd > step)
            {
                flat *= step / fd;
            }

            st.Pos.X += flat.X;
            st.Pos.Z += flat.Z;
            st.Pos.Y += Math.Clamp(target.Y - st.Pos.Y, -6f * dt, 6f * dt);
            st.Yaw = MathX.WrapAngle(crane.State.Yaw + s.YawOff);
            return;
        }

        if (!s.Falling)
        {
            return;
        }

        // Fall is the drop speed, growing by 9.81 per second each tick, and the new speed moves
        // the wreck at once: after one second it falls at about 9.8 per second, about 0.33 per
        // tick at 30 ticks a second.
        s.Fall += 9.81f * dt;
        var y = st.Pos.Y - s.Fall * dt;
        // A wreck released over the hopper is shredded once it sinks 1.2 below the intake. This is
        // checked before the ground, so the ground probe never stops it first.
        if (s.Chute && _wreckGroups.TryGetValue(s.Group, out var g)
            && y <= g.Intake.Y - 1.2f)
        {
            Shred(w, s, g);
            return;
        }

        // Ground is probed from 0.3 above the wreck's current height.
        var floor = World.GroundHeight(st.Pos.X, st.Pos.Z, 1f, st.Pos.Y + 0.3f, _probe);
        if (y <= floor)
        {
            y = floor;
            s.Falling = false;
            s.Fall = 0f;
            // A wreck dropped on the shredder's deck slips into the hopper.
            if (s.Chute && _wreckGroups.TryGetValue(s.Group, out var dg))
            {
                Shred(w, s, dg);
                return;
            }
        }

        st.Pos.Y = y;
    }

    /// <summary>A wreck into the shredder: it goes and the hopper coughs up its lump of scrap.</summary>
    private void Shred(SVehicle w, WreckState ws, WreckGroup g)
    {
        // The wreck leaves every collection and the world here, since WreckStep and WreckCollider
        // will not see it again.
        _wrecks.Remove(w);
        _vehicles.Remove(w);
        _objects.Remove(w.Obj);
        _mVehicles.Remove(w);
        g.All.Remove(w);
        World.RemoveEntity(w.Obj.Id);
        _wreckBoxAt.Remove(w.Obj.Id);
        g.Shredded++;
        EventAll(new GameEvent { Kind = EvKind.Audio, Flags = GameEvent.AudBoom, Pos = g.Intake,
            Dir = g.Out - g.Intake, Seed = w.Obj.Id }, g.Intake, 300f);
        // Without an out point, loot spills on the ground under the intake.
        var spill = g.Out != default ? g.Out : new Vector3(g.Intake.X, Map.Height(g.Intake.X, g.Intake.Z), g.Intake.Z);
        foreach (var (key, min, max) in JunkData.ShredLoot)
        {
            if (ItemDefs.Get(key) is { } def)
            {
                DropItem(new Item(def.Id, _mRng.Range(min, max + 1)),
                    spill + new Vector3(_mRng.Range(-0.8f, 0.8f), 0.6f, _mRng.Range(-0.8f, 0.8f)));
            }
        }

        // Mission things that pointed at this wreck move to the next one left, or to null when
        // none remain.
        foreach (var m in _mThings.Values)
        {
            if (m.Veh == w)
            {
                m.Veh = g.All.FirstOrDefault();
            }
        }

        Announce($"A wreck is shredded: {g.Shredded} of {g.Total}.");
        _mDirty = true;
        _mCheckAt = 0;
    }
}

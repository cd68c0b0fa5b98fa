/*
 * Sets up and runs a training ground. It searches the map near the lobby for a long, flat, dry,
 * unobstructed firing line, then places target deployables and walking scientist dummies along it
 * and lines players up behind its origin. FindRange fills _rangeAt and _rangeYaw and sets
 * _rangeSet, which TrainingStart, SpawnDummies and ToRange then read. TrainingTick brings dead
 * players back after three seconds and rebuilds dead dummies after six. Menu picks hand out
 * weapons with topped-up ammo or place vehicles on rails, water or open ground, and _targetNote
 * throttles picks, vehicle calls and hit notices per player. SpawnTrains places workcarts along
 * rail lines.
 */
using System.Numerics;
using LiteNetLib;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    void FindRange()
    {
        Vector3 c = LobbySpot();
        // The fixed seed makes every call test the same sample points, so the same map yields the
        // same range.
        var rng = new Rng(4242);
        float bestFlat = float.MaxValue;
        // Fallback if no candidate passes: the lobby spot on the ground, facing yaw 0.
        _rangeAt = new Vector3(c.X, Map.Height(c.X, c.Z), c.Z);
        _rangeYaw = 0f;

        for (int attempt = 0; attempt < 4000; attempt++)
        {
            // The radius grows 0.35 m per attempt, so the search spirals outward: 20 m at attempt
            // 0, 55 m at attempt 100, about 1420 m at the last attempt.
            float r = 20f + attempt * 0.35f, ang = rng.Next() * MathF.Tau;
            float sx = c.X + MathF.Cos(ang) * r, sz = c.Z + MathF.Sin(ang) * r;
            // The origin must be land with a near-level surface normal (Y of at least 0.97).
            if (!Map.IsLand(sx, sz) || Map.Normal(sx, sz).Y < 0.97f) continue;
            float h = Map.Height(sx, sz);
            for (int sweep = 0; sweep < 8; sweep++)
            {
                // Eight headings 45 degrees apart; heading 0 points along -Z.
                float dir = sweep * MathF.PI / 4;
                var d = new Vector3(-MathF.Sin(dir), 0, -MathF.Cos(dir));
                float maxDev = 0;
                bool ok = true;
                // Samples every 10 m from 10 to 210 m, 21 points in all. A sample that is off
                // land, under water reaching within 0.3 m of the ground, or flagged by any bit of
                // the topology mask rejects this heading.
                for (float t = 10f; t <= 210f && ok; t += 10f)
                {
                    float x = sx + d.X * t, z = sz + d.Z * t;
                    float gy = Map.Height(x, z);
                    if (!Map.IsLand(x, z) || Map.WaterLevel(x, z) > gy - 0.3f)
                    { ok = false; break; }
                    if ((Map.TopologyAt(x, z) & 0x200400) != 0) { ok = false; break; }
                    maxDev = MathF.Max(maxDev, MathF.Abs(gy - h));
                }
                // A heading whose ground strays more than 9 m above or below the origin height is
                // rejected.
                if (!ok || maxDev > 9f) continue;
                var eye = new Vector3(sx, h + 1.6f, sz);
                // Line of sight runs from eye height (1.6 m) to 1.2 m above the ground 200 m out.
                // The ray stops 1 m short so the far ground itself does not count as a hit.
                var far = new Vector3(sx + d.X * 200f, Map.Height(sx + d.X * 200f, sz + d.Z * 200f) + 1.2f, sz + d.Z * 200f) - eye;
                float far_len = far.Length();
                if (World.Raycast(eye, far / far_len, far_len - 1f, ColLayer.All, 0, false).Hit)
                    continue;
                // Flatness dominates and distance adds a small penalty. For example, 2 m of
                // deviation found 100 m out scores 3.0.
                float score = maxDev + r * 0.01f;
                if (score < bestFlat) { bestFlat = score; _rangeAt = new Vector3(sx, h, sz); _rangeYaw = dir; }
            }
            // The search stops early only after all eight headings of an attempt, once some score
            // is under 2.5.
            if (bestFlat < 2.5f) break;
        }
        // The flag is set even when the fallback is kept, so ToRange does not search again.
        _rangeSet = true;
        Log.Game($"training range at {_rangeAt.X:F0} {_rangeAt.Z:F0}, facing {MathX.WrapAngle(_rangeYaw) * 180 / MathF.PI:F0} deg (ground differs by {bestFlat:F1} m over its length)");
    }

    void TrainingStart(List<ServerPlayer> ps)
    {
        // The range is searched again here, so targets, dummies and players all use the same
        // origin and heading.
        FindRange();
        var target = ItemDefs.Get((ushort)544);
        var f = RangeForward;
        var rt = RangeRight;
        foreach (float dist in RangeDistances)
        {
            foreach (float across in new[] { -3.5f, 0f, 3.5f })
            {
                // The three columns fan out with distance. At 120 m the outer targets sit 3.5 × 2
                // = 7 m from the centre line.
                var at = _rangeAt + f * dist + rt * (across * (1f + dist / 120f));
                at.Y = Map.Height(at.X, at.Z);
                AddEntity(new NetEntity
                {
                    Kind = EntKind.Deployable, Def = target.Id, Pos = at, Yaw = _rangeYaw, Team = -1, World = true,
                    Health = target.Deploy.Health, MaxHealth = target.Deploy.Health,
                }, null);
            }
        }
        // Dummies come before players, so MakeDummy's free-id scan sees the current Players table.
        SpawnDummies();
        for (int i = 0; i < ps.Count; i++) ToRange(ps[i], i);
    }

    void SpawnDummies()
    {
        // Old dummies leave both tables. Players is only touched if its entry is still the same
        // object, since that id may have been reused.
        foreach (var old in _dummies)
        {
            if (old.P == null) continue;
            _scientists.RemoveAll(s => s.P == old.P);
            if (Players.GetValueOrDefault(old.P.Id) == old.P) Players.Remove(old.P.Id);
        }
        _dummies.Clear();
        var f = RangeForward;
        var rt = RangeRight;
        foreach (var (near, side) in new[] { (15f, 0f), (30f, 4f), (60f, 0f), (90f, 6f) })
        {
            // Dummies stand to the right of the line, further out the further downrange they are.
            // At 30 m that is 6.5 + 2.5 + 4 = 13 m right. The side value also becomes the patrol
            // half-width, so the 15 m and 60 m dummies stand still.
            var at = _rangeAt + f * near + rt * (6.5f + near / 12f + side);
            at.Y = Map.Height(at.X, at.Z);
            var d = new TrainDummy { At = at, Pace = side };
            _dummies.Add(d);
            MakeDummy(d);
        }
        Log.Game($"training: {_dummies.Count} dummy scientists beside the range");
    }

    void MakeDummy(TrainDummy d)
    {
        // Takes the lowest id from 1 upward that is not in Players.
        ushort id = 1; while (Players.ContainsKey(id)) id++;
        var s = new ServerPlayer
        {
            Id = id, Name = "Scientist", Token = "npc:" + id, TokenHash = "npc" + id,
            Bot = true, Npc = true, Team = -2, InMatch = true, Ready = true, MapReady = false,
        };
        // Starts 5 cm above the ground, facing back toward the firing line.
        s.Move = new MoveState { Mode = MoveMode.Walk, Pos = d.At + new Vector3(0, 0.05f, 0), Grounded = true, AirPeakY = d.At.Y };
        s.Yaw = _rangeYaw + MathF.PI; s.Health = SciHealth;
        s.Calories = 400; s.Hydration = 200;
        // Falls back to a second suit name; if neither exists, the dummy wears nothing.
        var hz = ItemDefs.Get("hazmatsuit_scientist") ?? ItemDefs.Get("hazmatsuit");
        if (hz != null) s.Inv.Wear.Add(new Item(hz.Id, 1, 0), null);
        Players[id] = s;
        _scientists.Add(new Scientist { P = s, Home = d.At, Patrol = d.Pace, WanderTo = d.At, Dummy = true });
        // DeadAt 0 marks the record as alive for TickDummies.
        d.P = s; d.DeadAt = 0;
        RosterDirty();
    }

    /// <summary>One dummy's walking side to side by the line.</summary>
    void DummyInput(Scientist s)
    {
        // Produces one input per call, numbered right after the last one. By default it faces the
        // line and does not move.
        var p = s.P;
        var inp = new InputCmd { Seq = p.LastSeq + 1, Slot = 0, Yaw = _rangeYaw + MathF.PI, Pitch = 0 };
        if (s.Patrol > 0)
        {
            // The dummy turns around on arriving within 0.6 m of its goal, or after 15 s without
            // getting there. The goal alternates between Home plus and minus Patrol metres along
            // RangeRight.
            if (MathX.Dist2D(p.Move.Pos, s.WanderTo) < 0.6f || Time > s.WanderUntil)
            {
                s.PathDir = -s.PathDir;
                s.WanderTo = s.Home + RangeRight * (s.Patrol * s.PathDir);
                s.WanderUntil = Time + 15;
            }
            var seek = s.WanderTo - p.Move.Pos; seek.Y = 0;
            // It only walks while more than 0.3 m from the goal. The yaw uses the same -Z-forward
            // convention as FindRange.
            if (seek.Length() > 0.3f) { inp.Yaw = MathF.Atan2(-seek.X, -seek.Z); inp.MoveZ = 55; }
        }
        p.Inputs.Enqueue(inp);
    }

    void TickDummies()
    {
        foreach (var d in _dummies)
        {
            // A dummy counts as dead if it has no player, is not alive, or has dropped out of
            // Players.
            if (d.P == null || !d.P.Alive || !Players.ContainsKey(d.P.Id))
            {
                // The first pass stamps the death time and removes the body from the tables. Six
                // seconds later MakeDummy rebuilds the same record, which resets DeadAt.
                if (d.DeadAt == 0) { d.DeadAt = Time; if (d.P != null) { _scientists.RemoveAll(s => s.P == d.P); if (Players.GetValueOrDefault(d.P.Id) == d.P) { Players.Remove(d.P.Id); RosterDirty(); } } }
                else if (Time - d.DeadAt >= 6.0) { if (d.P != null) { _scientists.RemoveAll(s => s.P == d.P); if (Players.GetValueOrDefault(d.P.Id) == d.P) Players.Remove(d.P.Id); } MakeDummy(d); }
            }
        }
    }

    /// <summary>
    /// Matching is by reference against the current dummy records.
    /// </summary>
    bool IsTrainDummy(ServerPlayer p) => p.Npc && _dummies.Count > 0 && _dummies.Any(d => d.P == p);

    /// <summary>Where along the firing line somebody stands, so most are not stacked on one mark.</summary>
    int LineIndex(ServerPlayer p) => Players.Values.Count(o => o.InMatch && !o.Npc && o != p && o.Id < p.Id);

    /// <summary>
    /// Places a player on the firing line from a slot index and restores full health.
    /// </summary>
    void ToRange(ServerPlayer p, int index)
    {
        if (!_rangeSet) FindRange();
        int plot = index % 12;
        // Integer division alternates sides from the centre. Index 0 gives 0, 1 gives +1.6 m, 2
        // gives -1.6 m, 3 gives +3.2 m, up to 9.6 m at index 11.
        float side = (plot + 1) / 2 * (plot % 2 == 1 ? 1.6f : -1.6f);
        // Each group of 12 starts a new row 2 m further back, so index 12 stands 4 m behind the
        // origin.
        float back = 2f + index / 12 * 2f;
        var at = _rangeAt + RangeRight * side - RangeForward * back;
        at.Y = Map.Height(at.X, at.Z) + 0.05f;
        p.Move = new MoveState { Mode = MoveMode.Walk, Pos = at, Grounded = true, AirPeakY = at.Y };
        NudgeOutOfRock(ref p.Move);
        p.Yaw = _rangeYaw; p.Pitch = 0; p.Health = 100f; p.Bleeding = false; p.HealPending = 0;
    }

    void TrainingJoin(ServerPlayer p)
    {
        // Only people who are not in the match and not bots can join, and only while the match is
        // in the Plane or Playing phase.
        if (!Training || _phase is not (MatchPhase.Plane or MatchPhase.Playing) || p.InMatch || p.Bot) return;
        p.InMatch = true;
        p.Team = 0;
        p.MatchStart = Time;
        p.Inv.Clear();
        p.Kills = 0;
        p.DamageDealt = 0;
        p.Placement = 0;
        GiveStartingItems(p);
        // The slot comes from how many in-match humans have lower ids.
        ToRange(p, LineIndex(p));
        Notice(p, "Training ground: open the training menu (K) to take any weapon. Ammunition is free.");
        RosterDirty();
    }

    void TrainingCraft(ServerPlayer p, ItemDef d, int count)
    {
        // The count is clamped to 1..50 and the job time is capped at 1 second. No cost is taken
        // here.
        count = Math.Clamp(count, 1, 50);
        float t = MathF.Min(Crafting.Time(d), 1);
        p.Crafts.Add(new CraftJob { Def = d.Id, Count = count, Left = t, Total = t });
        Notice(p, $"Crafting {count} x {d.Name} (free on the training ground)");
    }

    void TrainingTick()
    {
        if (!Training) return;
        foreach (var p in Players.Values)
        {
            // _trainDied keeps when each in-match non-NPC was first seen dead. Anyone not dead is
            // dropped, so each death starts a fresh timer.
            if (!p.InMatch || p.Npc || p.Move.Mode != MoveMode.Dead) { _trainDied.Remove(p.Id); continue; }
            if (!_trainDied.TryGetValue(p.Id, out double died)) { _trainDied[p.Id] = Time; continue; }
            // Players come back three seconds after death is first seen.
            if (Time - died < 3) continue;
            _trainDied.Remove(p.Id);
            ToRange(p, LineIndex(p));
            GiveStartingItems(p);
            p.Spectating = 0;
            if (!p.Bot) Notice(p, "Back on the firing line.");
            RosterDirty();
        }
        TickDummies();
    }

    void OnTrainPick(ServerPlayer p, ushort defId)
    {
        if (!Training || !p.InMatch || !p.Alive) return;
        // Vehicle codes are handled before the item lookup.
        if (TrainingMenu.IsVehicleCode(defId, out var vt)) { TrainVehicle(p, vt); return; }
        var d = ItemDefs.Get(defId);
        if (d == null || !TrainingMenu.Allowed(d)) return;
        // Kept under a key made by flipping a high bit of the id, apart from the plain-id key
        // TargetHit uses.
        if (Time - _targetNote.GetValueOrDefault((ushort)(p.Id ^ 0x8000), -1d) < 0.15) return; // one press, one item
        _targetNote[(ushort)(p.Id ^ 0x8000)] = Time;
        var w = d.Weapon;
        // A stackable item gets the menu's stack size, held within 1..MaxStack. A weapon comes
        // with a full magazine.
        var item = new Item(d.Id, d.Stackable ? Math.Max(1, Math.Min(d.MaxStack, TrainingMenu.StackOf(d))) : 1, w != null ? w.MagSize : 0);
        if (w != null && w.Kind is WeaponKind.Gun)
        {
            // A gun goes into the first empty belt slot. If the belt is full, it replaces whatever
            // is in the active slot, clamped to 0..5.
            int slot = Math.Clamp(p.ActiveSlot, 0, 5);
            int free = Array.FindIndex(p.Inv.Belt.Slots, s => s == null);
            if (free >= 0) slot = free;
            p.Inv.Belt[slot] = item;
            p.ReloadEnd = -1;
            p.UseEnd = -1;
            ushort ammo = ItemDefs.AmmoItem(w.Ammo);
            var ammoDef = ItemDefs.Get(ammo);
            // Ammo is topped up to one full stack. With 30 held and MaxStack 128, it gives 98.
            if (ammoDef != null && p.Inv.Count(ammo) < ammoDef.MaxStack)
                p.Inv.Give(new Item(ammo, ammoDef.MaxStack - p.Inv.Count(ammo), 0));
            Notice(p, $"{d.Name}: in slot {slot + 1}, loaded. Reloading is free here.");
            return;
        }
        // Give returns how many items did not fit.
        if (p.Inv.Give(item) > 0) Notice(p, "No room: drop something first (drag it out of the inventory).");
    }

    void TargetHit(SEntity e, float dmg, ServerPlayer? by, Vector3 at)
    {
        if (by == null) return;
        // A hit more than 1.45 m above the target's origin counts as a head hit.
        bool head = at.Y - e.Net.Pos.Y > 1.45f;
        Event(by, new GameEvent { Kind = EvKind.Hit, A = by.Id, B = 0, Value = dmg, Flags = (byte)(head ? 1 : 0) });
        // A hit event is sent for every hit, but the text notice waits at least 0.4 s per shooter.
        if (Time - _targetNote.GetValueOrDefault(by.Id, -1d) < 0.4) return;
        _targetNote[by.Id] = Time;
        Notice(by, $"Target hit: {dmg:F0} damage at {Vector3.Distance(by.Eye, at):F0} m{(head ? " (head)" : "")}");
    }

    void TrainVehicle(ServerPlayer p, VehicleType t)
    {
        if (p.Vehicle != null) { Notice(p, "Get off first."); return; }
        if (Time - _targetNote.GetValueOrDefault((ushort)(p.Id ^ 0x4000), -1d) < 1) return;
        _targetNote[(ushort)(p.Id ^ 0x4000)] = Time;
        var def = VehicleDefs.Get(t);
        // The default heading is the player's facing turned by 90 degrees, so the vehicle lies
        // across their view.
        Vector3 pos; float yaw = MathX.WrapAngle(p.Yaw + MathF.PI / 2);
        if (def.Class == VehicleClass.Rail)
        {
            string? onRails = PlaceTrainNear(p.Move.Pos, p.Yaw);
            Notice(p, onRails == null ? "This map has no rails for a train." : $"{def.Name}: on the nearest track ({onRails}). Its tank never runs dry here.");
            // The fuel is set on the last vehicle only if that one is a rail vehicle.
            if (onRails != null && _vehicles.Last() is { Def.Class: VehicleClass.Rail } lt) lt.State.FuelLeft = TrainingFuel;
            return;
        }
        else if (def.Class == VehicleClass.Water)
        {
            // Required depth: 5 m for a submarine, 1.6 m for an RHIB, 1 m otherwise.
            float depth = t == VehicleType.Submarine ? 5f : t == VehicleType.RHIB ? 1.6f : 1f;
            float reach = MathF.Max(VehicleDefs.HullFrontOf(def), VehicleDefs.HullBackOf(def)) + 1f;
            var spot = WaterNear(p.Move.Pos, depth, reach, VehicleDefs.HullHalfWidthOf(def));
            if (spot == null) { Notice(p, $"No water deep enough for a {def.Name} near here."); return; }
            pos = spot.Value.Pos; yaw = spot.Value.Heading;
            // The hull sinks below the surface by its draft, or by 1 m for a submarine.
            pos.Y = Map.WaterLevel(pos.X, pos.Z) - (t == VehicleType.Submarine ? 1f : def.Draft);
            if (MathX.Dist2D(spot.Value.Near, p.Move.Pos) > 3f)
            {
                // A player more than 3 m from the shore point is moved there.
                p.Move = new MoveState { Mode = MoveMode.Walk, Pos = spot.Value.Near + new Vector3(0, 0.05f, 0), Grounded = true, AirPeakY = spot.Value.Near.Y };
                NudgeOutOfRock(ref p.Move);
            }
        }
        else
        {
            float width = MathF.Max(VehicleDefs.HullHalfWidthOf(def), def.Class == VehicleClass.Air ? def.Radius : 0) + 1.8f;
            pos = default; bool placed = false;
            for (int tries = 0; tries < 4 && !placed; tries++)
                foreach (float off in new[] { 0f, MathF.PI / 2, -MathF.PI / 2, MathF.PI })
                {
                    float a = p.Yaw + off;
                    // Four rings, each 2.5 m further out, and in each ring four directions: ahead,
                    // left, right, behind. The first spot the hull does not penetrate wins.
                    var at = p.Move.Pos + MathX.FlatForward(a) * (width + tries * 2.5f);
                    var above = at; above.Y = p.Move.Pos.Y + 1.5f;
                    at.Y = GroundUnder(above);
                    float own = Map.WaterLevel(at.X, at.Z);
                    // Spots under more than 0.3 m of water are skipped.
                    if (own > float.MinValue && own - at.Y > 0.3f) continue;
                    var heading = MathX.WrapAngle(a + MathF.PI / 2);
                    if (VehicleDefs.HullPenetration(def, at, heading, World) <= 0) { pos = at; yaw = heading; placed = true; break; }
                }
            if (!placed) { Notice(p, $"No room for a {def.Name} here: try an open spot."); return; }
        }
        var spare = _vehicles.Where(x => x.SpawnedBy == p && x.Driver == null && !x.AnyPassenger).ToList();
        // Removes this player's oldest idle vehicles until two are left, so at most three idle
        // ones exist after this spawn.
        while (spare.Count >= 3) { var o = spare[0]; spare.RemoveAt(0); _vehicles.Remove(o); _objects.Remove(o.Obj); }
        var v = AddVehicle(def, pos, yaw); v.SpawnedBy = p;
        v.State.FuelLeft = def.FuelSeconds > 0 ? TrainingFuel : 0;
        Notice(p, $"{def.Name}: {(def.Class == VehicleClass.Water ? "on the water there" : "beside you")}. F gets on{(def.FuelSeconds > 0 ? "; its tank never runs dry here" : "")}.");
        Log.Game($"training: {p.Name} called up a {def.Name} at {pos.X:F0} {pos.Z:F0}");
    }

    (Vector3 Pos, Vector3 Near, float Heading)? WaterNear(Vector3 from, float depth, float room, float halfWidth)
    {
        // Returns -1 where the map reports no water at all.
        float Depth(float x, float z) { float w = Map.WaterLevel(x, z); return w > float.MinValue ? w - Map.Height(x, z) : -1f; }
        // Rings grow 4 m at a time up to 896 m, with roughly one point per 6 m of circumference
        // and at least 12. A ring of radius 40 m has 41 points. The first point that qualifies
        // wins.
        for (float r = 4f; r < 900f; r += 4f)
            for (int i = Math.Max(12, (int)(r * MathF.Tau / 6f)), k = 0; k < i; k++)
            {
                float a = k * MathF.Tau / i;
                var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
                var pt = from + dir * r;
                if (!Map.InBounds(pt.X, pt.Z, 60f) || Depth(pt.X, pt.Z) < depth) continue;
                // a point with a wide margin, so the channel has some room to run in
                bool clear = true;
                for (int j = 0; j < 8 && clear; j++)
                {
                    float b = j * MathF.PI / 4;
                    // The eight surrounding points must be at least min(depth, 0.75) deep.
                    clear = Depth(pt.X + MathF.Cos(b) * room, pt.Z + MathF.Sin(b) * room) >= MathF.Min(depth, 0.75f);
                }
                if (!clear) continue;
                // walked in to where it stops, then out along the channel until the width is there down each side
                var near = from; near.Y = Map.Height(from.X, from.Z);
                float walked = 0;
                // Walks inward along the ray in 1 m steps to the outermost dry point. The shore
                // point is 1 m further inland; if nothing is dry, it stays at the start.
                for (float u = r; u > 0; u -= 1)
                {
                    var mid = from + dir * u;
                    if (Depth(mid.X, mid.Z) < 0) { near = mid - dir; near.Y = Map.Height(near.X, near.Z); walked = u; break; }
                }
                var side = new Vector3(-dir.Z, 0, dir.X);
                // Moves outward again in 0.5 m steps for the first point deep enough with 0.65 m
                // of water on each side and fore and aft. If none is found, the ring point is
                // kept.
                for (float u = walked + halfWidth + 1f; u < r; u += 0.5f)
                {
                    var mid = from + dir * u;
                    if (Depth(mid.X, mid.Z) < depth) continue;
                    bool wide = true;
                    foreach (var off in new[] { side * room, -side * room, dir * (halfWidth + 0.5f), -dir * (halfWidth + 0.5f) })
                        wide &= Depth(mid.X + off.X, mid.Z + off.Z) >= 0.65f;
                    if (wide) { pt = mid; break; }
                }
                // Y is left at 0 for the caller to set.
                return (new Vector3(pt.X, 0, pt.Z), near, MathF.Atan2(dir.Z, -dir.X));
            }
        return null;
    }

    /// <summary>
    /// An open, non-prefab line with something attached to its start or end.
    /// </summary>
    static bool SideRail(RailNetwork.Line l) => !l.Closed && !l.Prefab && (l.AtStart.HasValue || l.AtEnd.HasValue);

    int SpawnTrains(Rng rng)
    {
        var net = Map.RailNet;
        var def = VehicleDefs.Get(VehicleType.Workcart);
        int spawned = 0;
        float sideMin = def.HalfLength * 2f + 6f;
        // If any side rail is long enough for a cart plus 6 m, carts go only on side rails;
        // otherwise they go on long main lines.
        bool sides = net.Lines.Any(l => SideRail(l) && l.Length >= sideMin);
        foreach (var line in net.Lines)
        {
            if (sides)
            {
                if (!SideRail(line) || line.Length < sideMin) continue;
                // One cart per 260 m, scaled by density and at least one. A 520 m line at density
                // 1 gets two.
                int count = Math.Max(1, (int)MathF.Round(line.Length / 260f * Cfg.VehicleDensity));
                if (Cfg.VehicleDensity < 1f && !rng.Chance(MathF.Max(0.15f, Cfg.VehicleDensity))) continue;
                for (int i = 0; i < count; i++)
                {
                    // Carts are spaced evenly between end margins. Any cart closer than two
                    // half-lengths plus 3 m to another rail vehicle is skipped.
                    float margin = MathF.Min(line.Length * 0.5f - 0.5f, def.HalfLength + 4f);
                    float at = margin + (line.Length - 2f * margin) * (count == 1 ? 0.5f : (i + 0.5f) / count);
                    var sp = RailNetwork.Point(line, at);
                    if (_vehicles.Any(o => o.Def.Class == VehicleClass.Rail && Vector3.Distance(o.State.Pos, sp) < def.HalfLength * 2f + 3f)) continue;
                    AddTrain(def, line.Index, at, rng.Chance(0.5f) ? 1 : -1);
                    spawned++;
                }
            }
            else if (!line.Siding && !line.Prefab && line.Length >= def.HalfLength * 6f)
            {
                int count = Math.Max(1, (int)MathF.Round(line.Length / TrackPerTrain * Cfg.VehicleDensity));
                // Main lines use random positions, avoiding branch points and any rail vehicle
                // within 80 m. The loop gives up after 30 tries per wanted cart.
                for (int n = 0, tries = 0; n < count && tries < count * 30; tries++)
                {
                    float at = rng.Next() * line.Length;
                    if (line.Branches.Any(b => MathF.Abs(b.At - at) < def.HalfLength * 2f)) continue;
                    var pt = RailNetwork.Point(line, at);
                    if (_vehicles.Any(o => o.Def.Class == VehicleClass.Rail && Vector3.Distance(o.State.Pos, pt) < 80f)) continue;
                    AddTrain(def, line.Index, at, rng.Chance(0.5f) ? 1 : -1);
                    n++;
                    spawned++;
                }
            }
        }
        return spawned;
    }
}

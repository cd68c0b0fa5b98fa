/*
 * Guards players against abuse, decides per tick which players each client may see, and sets up
 * hazards and the forest. The abuse checks cover connections per address, aligned map-chunk
 * requests and a chat token bucket. CullVisible caches a visible-until time per viewer and target
 * pair and rechecks lines of sight only on staggered ticks under a shared time budget. EndCullTick
 * turns that spent time into milliseconds and resets it, so it must run after a tick's culling.
 * PreparePopulation thins the population spawns first; hazards, trees and collectible spawns are
 * then built from that result.
 */
using System.Diagnostics;
using System.Net;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;
using DorviTec.Net;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Set by BuildHazards from barbed wire and cactus volumes only; volumes of other kinds go into
    /// the grid but are not counted.
    /// </summary>
    public int HazardCount { get; private set; }

    /// <summary>
    /// A gadget counts as a switch that is up when its Sub and State are both 1. Floor heights are
    /// listed for at most the first three elevators, with floors joined by "/" and elevators by
    /// ",".
    /// </summary>
    public string GadgetsReport()
    {
        int up = _entities.Values.Count(e => e.Kind == EntKind.Gadget && e.Net.Sub == 1 && e.Net.State == 1);
        return $"{Gadgets.Gadgets.Count} gadgets, {Gadgets.Elevators.Count} elevators ({string.Join(",", Gadgets.Elevators.Take(3).Select(e => string.Join("/", e.Floors.Select(y => y.ToString("F1")))))}), switches up {up}";
    }

    PlayerGuard Guard(ServerPlayer p) => _guards.GetOrCreateValue(p);

    /// <summary>
    /// Reconnecting players, a limit of zero or less, and local addresses are never limited. Only
    /// players that still have a Peer count, and the check rejects at equality: with a limit of 3
    /// and three live connections, a fourth is refused.
    /// </summary>
    bool TooManyFromAddress(string addr, ServerPlayer? reconnecting)
    {
        if (reconnecting != null || Cfg.MaxConnectionsPerIp <= 0 || IsLocal(addr)) return false;
        int n = 0;
        foreach (var c in Players.Values) if (c.Peer != null && c.Address == addr) n++;
        return n >= Cfg.MaxConnectionsPerIp;
    }

    /// <summary>
    /// Offsets address three layers laid end to end: map bytes, then collision bytes, then
    /// population bytes. Each offset must sit on a 32768 boundary of its own layer. With _mapLen
    /// 100000, offset 98304 is a valid map chunk, 100000 is the first collision chunk and 132768
    /// the second.
    /// </summary>
    void QueueMapChunk(ServerPlayer p, long off)
    {
        long pa = _mapLen, pc = _mapLen + _colBytes.Length, end = pc + _popBytes.Length;
        if (off < 0 || off >= end) return;
        var g = Guard(p);
        long layerBase = off < pa ? 0 : off < pc ? pa : pc;
        // Misaligned offsets and repeats of served ones both add to MapAbuse. The kick fires only
        // when the count reaches exactly 8, so later bad requests do not kick again.
        if ((off - layerBase) % 32768 != 0 || !g.MapServed.Add(off))
        {
            if (++g.MapAbuse == 8)
            {
                Log.Warn($"{p.Name} (#{p.Id}) kicked: repeated map requests");
                Kick(p, "Too many invalid requests");
            }
            return;
        }
        if (g.MapQueue.Count >= MaxMapQueue)
        {
            // MapFlooded is not cleared here, so a player gets at most one strike through this
            // path.
            if (!g.MapFlooded) { g.MapFlooded = true; Strike(p, "map request flood"); }
            return;
        }
        g.MapQueue.Enqueue(off);
        if (!_mapPumping.Contains(p))
        {
            _mapPumping.Add(p);
            if (MapUploadRate < 0) _mapWaitToldAt = -100;
        }
    }

    /// <summary>
    /// Token bucket: it refills 2 tokens per second of Time up to 5, and each message costs one.
    /// From empty, 0.3 s later it holds 0.6 tokens and the message is refused; 0.5 s later it holds
    /// 1 and the message passes. The warning is sent at most once a second.
    /// </summary>
    bool ChatRateOk(ServerPlayer p)
    {
        var g = Guard(p);
        g.ChatTokens = Math.Min(5, g.ChatTokens + (Time - g.ChatAt) * 2);
        g.ChatAt = Time;
        if (g.ChatTokens >= 1) { g.ChatTokens--; return true; }
        if (Time - g.ChatNoticeAt >= 1) { g.ChatNoticeAt = Time; Notice(p, "You are sending messages too fast."); }
        return false;
    }

    void EnforceSpectate(ServerPlayer p)
    {
        // Applies only to dead in-match spectators during Playing or Plane. A current target that
        // is an alive teammate is kept.
        if (p.Alive || !p.InMatch || p.Spectating == 0 || _phase is not (MatchPhase.Playing or MatchPhase.Plane)) return;
        if (Players.TryGetValue(p.Spectating, out var w) && w.Team == p.Team && w.Alive) return;
        ServerPlayer? live = null;
        // Picks the first alive non-NPC teammate in Players order. If there is none, Spectating
        // keeps its old value.
        foreach (var q in Players.Values)
            if (q != p && q.Alive && !q.Npc && q.Team == p.Team) { live = q; break; }
        if (live != null) p.Spectating = live.Id;
    }

    void ShotEvent(ServerPlayer shooter, GameEvent e, float range)
    {
        ReplayNote(e);
        DemoEvent(e, e.Pos, range);
        // The copy for distant listeners drops the shooter id (A), gets a fresh seed, and has its
        // position shifted by random offsets from -6..6 on X and Z and -2..2 on Y.
        var blind = new GameEvent { Kind = e.Kind, A = 0, B = e.B, Def = e.Def, Value = e.Value,
            Dir = e.Dir, Flags = e.Flags, Text = e.Text,
            Seed = (uint)_rng.NextU64(),
            Pos = e.Pos + new Vector3(_rng.Range(-6, 6), _rng.Range(-2, 2), _rng.Range(-6, 6)) };
        // Both payloads are written once and reused for every recipient.
        var wide = new NetDataWriter(); e.Write(wide);
        var narrow = new NetDataWriter(); blind.Write(narrow);
        float rs = range * range;
        float near = 300f * 300f;
        foreach (var q in Players.Values)
        {
            if (q == shooter || !q.MapReady) continue;
            float d2 = Vector3.DistanceSquared(ViewPos(q), e.Pos);
            if (d2 > rs) continue;
            // && binds tighter than ||, so the team clause means same team and in match. Within
            // 300 units, teammates, and anyone spectating or watching the shooter get the exact
            // event. Others in range get the blurred one.
            bool full = d2 <= near || q.Team == shooter.Team && q.InMatch || q.Spectating == shooter.Id || q.Watching == shooter.Id;
            SendTo(q, full ? wide : narrow, DeliveryMethod.Unreliable);
        }
    }

    bool CullVisible(ServerPlayer to, ServerPlayer p, Vector3 view, float dist)
    {
        var g = Guard(to);
        // VisibleUntil is indexed by target id. It grows to double its length, or to id + 1 when
        // that is larger.
        if (p.Id >= g.VisibleUntil.Length)
            Array.Resize(ref g.VisibleUntil, Math.Max(g.VisibleUntil.Length * 2, p.Id + 1));
        ref double until = ref g.VisibleUntil[p.Id];
        // In each of these cases the target is visible without raycasts, for a window of 1 second.
        bool always = dist < CullMinDist || p.Npc
            || p.Move.Mode is not (MoveMode.Walk or MoveMode.Downed)
            || (to.Move.Mode is MoveMode.Parachute or MoveMode.VineClimb or MoveMode.Freefall)
            || p.SimTime - p.Aim.LastShot < 5 || to.Esp || to.Vanish;
        if (always)
        {
            until = Time + 1;
            return true;
        }
        // Each pair is rechecked only on ticks where slot is divisible by 6 (under 300 units) or
        // 12. The id terms spread pairs over different ticks. Tick 100, viewer 2 and target 4 give
        // 110, which is not divisible by 6, so the cached window decides.
        long slot = (uint)(Tick + to.Id * 3 + p.Id);
        int every = dist < 300 ? 6 : 12;
        if (slot % every != 0) return Time <= until;
        // Once the tick's budget is spent the check fails open: the target counts as visible for
        // 0.25 s with no raycast.
        if (_cullSpent >= CullBudgetTicks)
        {
            _cullOverBudget++;
            until = Time + 0.25;
            return true;
        }
        long started = Stopwatch.GetTimestamp();
        _cullPairs++;
        var eye = view + new Vector3(0, 1.62f, 0);
        var head = p.Move.Pos + new Vector3(0, 1.6f, 0);
        // Positions at or near ground level count as visible because terrain rays cannot judge
        // them. Otherwise a clear line to the head, to the chest at +1, or around a corner extends
        // the window. If all fail, the target drops out when the old window lapses.
        if (Underground(eye) || Underground(head) || CullLos(eye, head) || CullLos(eye, p.Move.Pos + new Vector3(0, 1, 0)) || CullCorner(eye, head))
            until = Time + 1;
        // Raw Stopwatch ticks accumulate toward CullBudgetTicks and are read by EndCullTick.
        _cullSpent += Stopwatch.GetTimestamp() - started;
        return Time <= until;
    }

    /// <summary>
    /// A point less than 0.3 above the terrain height counts as underground.
    /// </summary>
    bool Underground(Vector3 at) => at.Y < Map.Height(at.X, at.Z) + 0.3f;

    /// <summary>
    /// The line is clear if the terrain ray misses (negative) or hits within 0.05 of the end, and
    /// World.LineOfSight also passes. Points under 0.01 apart count as visible.
    /// </summary>
    bool CullLos(Vector3 a, Vector3 b)
    {
        var d = b - a;
        float len = d.Length();
        if (len < 0.01f) return true;
        float hit = World.TerrainRay(a, d / len, len);
        return (hit < 0 || hit >= len - 0.05f) && World.LineOfSight(a, b, 0);
    }

    /// <summary>
    /// side is the horizontal perpendicular to the line of sight, 2 units long. Shifting either end
    /// by it lets a target just past a corner edge show early. Horizontal distances under 1 unit
    /// count as visible.
    /// </summary>
    bool CullCorner(Vector3 eye, Vector3 head)
    {
        var flat = new Vector3(head.X - eye.X, 0, head.Z - eye.Z);
        float len = flat.Length();
        if (len < 1) return true;
        var side = new Vector3(-flat.Z, 0, flat.X) / len * 2;
        return CullLos(eye, head + side) || CullLos(eye, head - side) || CullLos(eye + side, head) || CullLos(eye - side, head);
    }

    void EndCullTick()
    {
        // Converts ticks to ms through Stopwatch.Frequency, then zeroes the counter so the next
        // tick's budget starts fresh.
        double ms = _cullSpent * 1000d / Stopwatch.Frequency;
        _cullMs += ms;
        _cullMsMax = Math.Max(_cullMsMax, ms);
        _cullSpent = 0;
    }

    void PreparePopulation()
    {
        List<PopulationFile.Spawn> spawns = [];
        // An unreadable population file is logged and treated as empty. With no spawns, density is
        // fixed at 100 rather than the configured value.
        try { if (_popBytes.Length > 0) spawns = PopulationFile.Read(_popBytes); }
        catch (Exception e) { Log.Warn("population file: " + e.Message); }
        _forestDensity = spawns.Count > 0 ? ForestLayout.Clamp(Cfg.ForestDensity) : 100;
        var sw = Stopwatch.StartNew();
        _forest = ForestLayout.Build(spawns, _forestDensity, Map, World);
        if (spawns.Count > 0) Log.Info($"population: {_forest.Summary} ({sw.ElapsedMilliseconds} ms)");
        // From here on, every consumer sees the thinned spawn list, not the file's list.
        spawns = _forest.Spawns;
        BuildHazards(spawns);
        BuildPopTrees(spawns);
        ApplyForest();
        _collectSpawns = [.. spawns.Where(s => s.Category == 3)];
    }

    void ApplyForest()
    {
        if (_forest == null) return;
        var sw = Stopwatch.StartNew();
        // Trunk colliders are placed only when _prefabCol is loaded.
        int weak = _forest.ApplyTo(World, withTrunks: _prefabCol != null);
        if (_prefabCol != null && _popTrees is { Count: > 0 } && !_forestLogged)
            Log.Info($"population trees: {weak} of {_popTrees.Count} had no trunk collider{(weak > 0 ? ", boxes added" : "")}; " +
                $"{World.RemovedByDensity} colliders of trees left out removed; to bullets {World.TrunkBoxes.trunks} trunks are their collision mesh, {World.TrunkBoxes.rounds} a cylinder ({sw.ElapsedMilliseconds} ms)");
        // Set even when the message above was skipped, so later calls never log it.
        _forestLogged = true;
    }

    string ForestStatus(string[] a)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // "... at X Z" parses invariant-culture floats and tests the spot at terrain height.
        // Anything else returns the summary.
        if (a.Length >= 4 && a[1] == "at" && float.TryParse(a[2], System.Globalization.NumberStyles.Float, inv, out float ax)
            && float.TryParse(a[3], System.Globalization.NumberStyles.Float, inv, out float az))
            return $"forest at {a[2]} {a[3]}: {ForestLayout.ShotsAt(World, Map, new Vector3(ax, Map.Height(ax, az), az))} of 4 shots stopped";
        return _forest != null
            ? $"forest_density {_forestDensity}: {_forest.Summary}; {World.RemovedByDensity} colliders of trees left out removed, " +
            $"trunks {World.TrunkBoxes}, {World.FoliageCount} plants of cover, replayed into {_forest.Replayed} new worlds"
            : "forest: no population";
    }

    void BuildHazards(List<PopulationFile.Spawn> spawns)
    {
        _hazGrid = [];
        int wires = 0, cacti = 0;
        // Each volume goes into every HazardCell square its bounding square (centre ± Reach)
        // overlaps. If HazardCell were 8, centre X 10 with Reach 3 gives floor(7/8)=0 to
        // floor(13/8)=1, so columns 0 and 1.
        void add(Hazards.Vol v)
        {
            if (v.Kind == Hazards.Kind.Wire) wires++;
            if (v.Kind == Hazards.Kind.Cactus) cacti++;
            int x0 = (int)MathF.Floor((v.C.X - v.Reach) / HazardCell), x1 = (int)MathF.Floor((v.C.X + v.Reach) / HazardCell);
            int z0 = (int)MathF.Floor((v.C.Z - v.Reach) / HazardCell), z1 = (int)MathF.Floor((v.C.Z + v.Reach) / HazardCell);
            for (int gx = x0; gx <= x1; gx++) for (int gz = z0; gz <= z1; gz++)
                { if (!_hazGrid.TryGetValue((gx, gz), out var l)) _hazGrid[(gx, gz)] = l = []; l.Add(v); }
        }
        foreach (var m in Map.Prefabs)
        {
            if (string.IsNullOrEmpty(m.Path)) continue;
            var vols = Hazards.Of(m.Path);
            if (vols.Count == 0) continue;
            var rot = MonumentEntities.UnityEuler(m.Euler);
            foreach (var v in vols) add(Hazards.Place(v, m.Pos, rot, m.Scale));
        }
        try
        {
            foreach (var s in spawns)
            {
                // Only spawns whose prefab name contains "cactus" give hazards. Table volumes are
                // forced to the Cactus kind; without table volumes, a generic cactus volume is
                // used. An exception keeps the volumes added before it.
                if (!s.Prefab.Contains("cactus", StringComparison.OrdinalIgnoreCase)) continue;
                var vols = Hazards.Of(s.Prefab);
                if (vols.Count > 0)
                {
                    foreach (var v in vols) { var pv = Hazards.Place(v, s.Pos, s.Rot, s.Scale); pv = pv with { Kind = Hazards.Kind.Cactus }; add(pv); }
                    continue;
                }
                add(Hazards.Cactus(s.Pos, s.Rot, s.Scale));
            }
        }
        catch (Exception e) { Log.Warn("hazards: population: " + e.Message); }
        HazardCount = wires + cacti;
        Log.Info($"hazards: {wires} barbed wire volumes, {cacti} cactuses ({Hazards.TableCount} prefabs in the hazard table)");
    }

    Hazards.Vol? TouchedHazard(Vector3 feet)
    {
        // Only the feet's own cell is searched; this is enough because add put each volume into
        // every cell it overlaps.
        if (_hazGrid == null || !_hazGrid.TryGetValue(((int)MathF.Floor(feet.X / HazardCell), (int)MathF.Floor(feet.Z / HazardCell)), out var cell)) return null;
        foreach (var v in cell)
        {
            if (MathF.Abs(v.C.Y - feet.Y) > v.Reach + 2) continue;
            // Probes at heights 0.25, 0.85 and 1.45 above the feet, each with radius 0.32.
            for (float h = .25f; h < 1.8f; h += .6f)
                if (v.Touches(feet + new Vector3(0, h, 0), 0.32f)) return v;
        }
        return null;
    }

    void CheckHazards(ServerPlayer p)
    {
        // The per-player pair is (time the next hit is allowed, inside last tick). It is dropped
        // when the player is dead or not walking or downed.
        if (!p.Alive || p.Move.Mode is not (MoveMode.Walk or MoveMode.Downed))
        {
            _hazState.Remove(p.Id);
            return;
        }
        var hit = TouchedHazard(p.Move.Pos);
        var (next, inside) = _hazState.GetValueOrDefault(p.Id);
        if (hit is not { } v)
        {
            if (inside) _hazState[p.Id] = (next, false);
            return;
        }
        bool moving = new Vector2(p.Move.Vel.X, p.Move.Vel.Z).LengthSquared() > 0.09f;
        // Standing still hurts only on entry. Moving faster than 0.3 horizontally (0.09 squared)
        // keeps hurting, at most once every 0.5 s.
        if ((!inside || moving) && Time >= next)
        {
            bool cactus = v.Kind == Hazards.Kind.Cactus;
            // Cactus deals 2 and wire 5, to the leg. The bleed rate rises by 0.1 or 0.25, capped
            // at 3, and only if the player is still up.
            float dmg = cactus ? 2 : 5, bleed = cactus ? 2 : 5;
            var away = p.Move.Pos - v.C;
            // The small fixed Y keeps the push almost horizontal and avoids normalising a zero
            // vector when the feet sit exactly at the volume centre.
            away.Y = .001f;
            Vector3 away2 = Vector3.Normalize(away);
            ApplyDamage(p, DamageModel.Player(DamageModel.OneType(10, dmg), HitArea.Leg, null, p.Inv, 1f),
                null, 0, DamageType.Fall, false, away2);
            if (p.Alive && p.Move.Mode != MoveMode.Downed)
            {
                p.Bleeding = true;
                p.BleedRate = MathF.Min(3, p.BleedRate + bleed * 0.05f);
            }
            Event(p, new GameEvent { Kind = EvKind.Pierce, A = p.Id, Pos = p.Move.Pos, Flags = (byte)(cactus ? 1 : 0) });
            next = Time + .5;
        }
        _hazState[p.Id] = (next, true);
    }

    void TickHolster(ServerPlayer p)
    {
        bool safe, away;
        safe = Cfg.SafeZoneHolster && !p.Npc && _mode != GameMode.Training
            && (_phase is MatchPhase.Playing or MatchPhase.Plane)
            && (p.Move.Mode is MoveMode.Walk or MoveMode.Downed or MoveMode.Driving)
            && ProtectingSafeZone(p.Move.Pos) != null;
        // Every tick in the zone pushes RearmAt forward, so weapons stay away for SafeZoneRearm
        // seconds (negative values count as 0) after leaving it.
        if (safe) p.RearmAt = Time + MathF.Max(0, Cfg.SafeZoneRearm);
        away = safe || Time < p.RearmAt;
        if (!Cfg.SafeZoneHolster) away = false;
        // Past this point the code runs only when the holstered state changes.
        if (away == p.WeaponsAway) { p.InSafeZone = safe; return; }

        if (away)
        {
            // Only belt slots 0–5 can be held. Reload and swing are cancelled only when
            // SafeHolster applies to the held item.
            var held = p.ActiveSlot >= 0 && p.ActiveSlot < 6 ? p.Inv.Belt[p.ActiveSlot] : null;
            if (SafeHolster.Applies(held?.Def))
            { p.ReloadEnd = -1; p.SwingAt = -1; }
        }
        else p.NextAttack = Math.Max(p.NextAttack, p.SimTime + 0.35);   // short delay before firing after the weapons come out

        p.WeaponsAway = away;
        p.InSafeZone = safe;
    }

    byte HolsterByte(ServerPlayer p)
    {
        if (!p.WeaponsAway) return 0;
        // 0 means weapons out. Otherwise the zone flag and the remaining rearm time are packed
        // into one byte.
        return SafeHolster.Pack(p.InSafeZone, p.RearmAt - Time);
    }

    void AnswerHost(IPEndPoint remote, NetPacketReader r, bool stop)
    {
        if (r.AvailableBytes <= 0) return;
        string token = r.GetString(64);

        // IPv4-mapped addresses are normalised first so that loopback is recognised. Non-loopback
        // senders get no reply.
        var addr = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
        if (!IPAddress.IsLoopback(addr)) return;

        bool ours = HostLink.Matches(Cfg.HostToken, token, addr);
        var w = new NetDataWriter();
        w.Put("DorviTec!host");
        w.Put(token ?? "");
        w.Put(ours);
        // The process id and the stopping flag are sent only when the token matches. The reply
        // goes out before Stop runs.
        w.Put(ours ? Environment.ProcessId : 0);
        w.Put(ours && (stop || !Running));
        _net.SendUnconnectedMessage(w, remote);
        if (ours && stop && Running) { Log.Info("the game that started this server asked it to stop (the host left the match)"); Stop(); }
    }

    SEntity? AddHouseDoor(uint doorway, Grade grade)
    {
        if (!Cfg.HouseDoors) return null;
        // Requires a known doorway block with no door on it and a known building. Metal grade
        // picks the metal door and any other grade the wooden one.
        if (!Buildings.Blocks.TryGetValue(doorway, out var b) || b.Type != BlockType.Doorway || Buildings.DoorOn.ContainsKey(doorway)) return null;
        if (!Buildings.Buildings.TryGetValue(b.Building, out var bld)) return null;
        var def = ItemDefs.Get(grade == Grade.Metal ? "door.hinged.metal" : "door.hinged.wood");
        if (def?.Deploy == null) return null;
        var part = BuildGeo.DoorPart(bld, b);
        // Sits 1.1 below the doorway centre and turns 90° for edge 1. Ref ties it to the doorway
        // block, and Team -1 marks it as not owned by any team.
        var ne = new NetEntity { Kind = EntKind.Deployable, Def = def.Id,
            Pos = part.Center - new Vector3(0, 1.1f, 0),
            Yaw = bld.Yaw + (b.Edge == 1 ? MathF.PI / 2 : 0),
            Ref = doorway, Team = -1,
            Health = def.Deploy.Health, MaxHealth = def.Deploy.Health, State = 0 };
        var e = AddEntity(ne, null);
        _houseDoors.Add(e.Id);
        return e;
    }

    string HouseDoorsReport(ServerPlayer? near)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        int n = 0, open = 0; SEntity? nearest = null; float nd = float.MaxValue;
        foreach (var (id, isOpen, _) in HouseDoorStates())
        {
            n++;
            if (isOpen) open++;
            else if (near != null) { float d = Vector3.Distance(_entities[id].Net.Pos, near.Move.Pos); if (d < nd) { nd = d; nearest = _entities[id]; } }
        }
        string s = $"housedoors {n} open {open}";
        if (nearest != null && Buildings.Blocks.TryGetValue(nearest.Net.Ref, out var db) && Buildings.Buildings.TryGetValue(db.Building, out var dbld))
        {
            var inn = Vector3.Normalize(Vector3.Cross(DoorSwing.Along(dbld, db), Vector3.UnitY));
            var center = Vector3.Zero; int nb = 0;
            foreach (var x in Buildings.Blocks.Values)
                if (x.Building == dbld.Id && x.Type == BlockType.Foundation) { center += dbld.ToWorld(BuildGeo.CellLocal(x.I, x.K, x.L)); nb++; }
            // The normal is flipped to point away from the centroid of the building's foundation
            // cells. So "outside" lies 1.6 along it and "inside" 1.6 against it.
            if (nb > 0 && Vector3.Dot(nearest.Net.Pos - center / nb, inn) < 0) inn = -inn;
            var outside = nearest.Net.Pos + inn * 1.6f;
            var inside = nearest.Net.Pos - inn * 1.6f;
            s += string.Format(inv, " nearest {0} at {1:F2} {2:F2} {3:F2} outside {4:F2} {5:F2} inside {6:F2} {7:F2}", nearest.Id, nearest.Net.Pos.X, nearest.Net.Pos.Y, nearest.Net.Pos.Z, outside.X, outside.Z, inside.X, inside.Z);
        }
        return s;
    }

    public IEnumerable<(uint Entity, bool Open, Vector3 Pos)> HouseDoorStates()
    {
        // Ids whose entity no longer exists are skipped. A door is open when its State is nonzero.
        foreach (uint id in _houseDoors)
            if (_entities.TryGetValue(id, out var e))
                yield return (id, e.Net.State != 0, e.Net.Pos);
    }

    MoveGuard MoveGuardOf(ServerPlayer p) => _moveGuards.GetOrCreateValue(p);

    bool InReach(ServerPlayer p, Vector3 target, float range, uint entity = 0, float grace = 1, uint frame = 0, float near = 1.4f) =>
        PlayerMovement.ReachClear(World, p.Eye, target, range, entity, grace, frame, near);
}

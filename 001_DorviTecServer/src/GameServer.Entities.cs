/*
 * Manages the server's world entities and what each player is told about them. Entities live in a
 * dictionary keyed by id and in a grid of AoI cells keyed by their XZ position, which EntitiesNear
 * scans for range queries. Adding, updating or destroying an entity queues spawn, update or
 * destroy entries for the players whose Known set covers it, and StreamAoi reconciles each Known
 * set with the grid twice a second. FlushEntityMessages then sends those queues as batched
 * reliable messages. On top of this sit map doors, resting-height probes, edge radiation, damage
 * with block collapse, traps and falling supply drops that turn into containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Zone;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    // === Map doors ===
    private void ToggleMapDoor(ServerPlayer p, SEntity e)
    {
        // The refusals are checked in turn and each one returns before the debounce time is
        // stored, so a refused press does not delay a later valid one.
        if (IsElevatorDoor(e))
        {
            Notice(p, "The elevator opens this door: use its button.");
            return;
        }
        if (IoWheelDoor(e))
        {
            Notice(p, "This door is too heavy to move by hand: hold F on the wheel beside it.");
            return;
        }
        if (IoHoldsDoor(e))
        {
            Notice(p, "This door is locked: it opens from its card reader or button.");
            return;
        }
        // A false answer from the map lock ends the use with no change and no debounce entry.
        if (!MapLockAllows(p, e)) return;
        // debounce: one toggle per half second per door
        if (_doorUsed.TryGetValue(e.Id, out double last) && Time - last < 0.5) return;
        // The time is stored before any teleport attempt, so a use that teleports also counts:
        // after a use at 10.0, a press at 10.3 is ignored and one at 10.5 goes through.
        _doorUsed[e.Id] = Time;
        List<PrefabColliders.MapDoor>? doors = _prefabCol?.Doors;
        // Net.Ref indexes the prefab door list. When it is in range, a successful teleport to
        // either the prefab door's translation or the entity's position ends the use without
        // flipping the door. An out-of-range Ref goes straight to the toggle.
        if (doors != null && e.Net.Ref < doors.Count)
        {
            if (MapTeleport(p, doors[(int)e.Net.Ref].Xf.Translation) || MapTeleport(p, e.Net.Pos)) return;
        }
        // State 0 becomes 1 and any other value becomes 0. MapDoorStates reports only 1 as open.
        e.Net.State = (byte)(e.Net.State == 0 ? 1 : 0);
        // Colliders are refreshed before MarkUpdated, so the server's collision already matches
        // the new state when clients are told.
        EntityColliders.Refresh(e.Net, World, Buildings);
        MarkUpdated(e);
    }

    /// <summary>
    /// Lists every map door with Ref cast to int, and Open true only when State is 1.
    /// </summary>
    public IEnumerable<(uint Id, int Ref, bool Open, Vector3 Pos)> MapDoorStates() =>
        _entities.Values
            .Where(e => e.Kind == EntKind.MapDoor)
            .Select(e => (e.Id, (int)e.Net.Ref, e.Net.State == 1, e.Net.Pos));

    // === Resting positions ===
    public Vector3 RestPos(Vector3 at, float radius = 0.2f)
    {
        // The probe starts 0.25 above the point, so a point lying exactly on a surface still finds
        // that surface.
        float ground = World.GroundHeight(at.X, at.Z, radius, at.Y + 0.25f, _dropProbe);
        float water = this.Map.WaterLevel(at.X, at.Z);
        // Water becomes the rest height only if it lies above the ground found and no more than
        // 0.25 above the point. At Y 2 with ground 0, water at 1 gives a rest height of 1, while
        // water at 3 leaves it at 0.
        if (water > ground && water <= at.Y + 0.25f) ground = water;
        return new Vector3(at.X, ground, at.Z);
    }

    /// <summary>Where a lying body can go: the rest position under its feet, the feet themselves, or the first
    /// free spot on rings around them.</summary>
    public Vector3 BodyPos(Vector3 feet)
    {
        // First choice is the probe from 0.1 above the feet with the wider 0.35 radius.
        Vector3 rest = RestPos(feet + new Vector3(0f, 0.1f, 0f), 0.35f);
        if (!PlayerMovement.LyingBlocked(World, rest)) return rest;
        if (!PlayerMovement.LyingBlocked(World, feet)) return feet;
        // Searches up to 4 rings of 8 candidates, 0.6 m apart, which is 32 tries at most.
        for (int ring = 1; ring <= 4; ring++)
        {
            for (int k = 0; k < 8; k++)
            {
                // The ring * 0.39 offset turns each ring so its candidates do not line up with the
                // inner ring's. For ring 2 and k 1 this gives an angle of about 1.57 rad at 1.2 m.
                float angle = k * MathF.PI / 4f + ring * 0.39f;
                float dist = ring * 0.6f;
                Vector3 candidate = RestPos(new Vector3(feet.X + MathF.Cos(angle) * dist, feet.Y + 0.1f,
                    feet.Z + MathF.Sin(angle) * dist), 0.35f);
                // A candidate whose rest height is more than 1.5 m above or below the feet is
                // rejected, as is one where lying is blocked.
                if (MathF.Abs(candidate.Y - feet.Y) <= 1.5f && !PlayerMovement.LyingBlocked(World, candidate))
                    return candidate;
            }
        }
        // When all 32 candidates fail, the blocked first choice is returned anyway.
        return rest;
    }

    /// <summary>Drops and bags near something that just went away fall to whatever is under them now.</summary>
    private void SettleDropsNear(Vector3 c, float r)
    {
        // Only Y is changed below, so each entity's XZ grid cell stays correct without
        // re-indexing.
        foreach (SEntity e in EntitiesNear(c, r).ToList())
        {
            // Only world items and ground-loot bags settle. Every other kind is skipped.
            bool bag = e.Kind == EntKind.Container && e.Net.Sub == (byte)LootKind.Ground;
            if (e.Kind != EntKind.WorldItem && !bag) continue;
            float lift = e.Kind == EntKind.WorldItem ? 0.05f : 0f;
            Vector3 rest = RestPos(e.Net.Pos + new Vector3(0f, 0.05f, 0f), bag ? 0.35f : 0.2f);
            // Items only ever move down, with a 0.03 tolerance. An item at 5.05 over a rest of 5.0
            // (plus 0.05 lift) stays put. If the rest drops to 2.0, it moves to 2.05.
            if (rest.Y + lift >= e.Net.Pos.Y - 0.03f) continue;
            e.Net.Pos = new Vector3(e.Net.Pos.X, rest.Y + lift, e.Net.Pos.Z);
            MarkUpdated(e);
        }
    }

    /// <summary>
    /// Applies radiation scaled by dt to a live, in-match player standing past the map edge, for as
    /// long as RadiationDps of that distance is positive.
    /// </summary>
    private void TickEdgeRadiation(ServerPlayer p, float dt)
    {
        if (!p.Alive || !p.InMatch) return;
        // Noclip and the spectate, in-plane and dead modes take no edge radiation.
        if (p.Move.Noclip || p.Move.Mode is MoveMode.Spectate or MoveMode.InPlane or MoveMode.Dead) return;
        float outside = this.Map.OutsideDistance(p.Move.Pos.X, p.Move.Pos.Z);
        float dps = GameMap.RadiationDps(outside);
        if (dps <= 0f)
        {
            // Clearing the entry on the way back in lets the next trip outside log again.
            _edgeRadLogged.Remove(p.Id);
            return;
        }
        // HashSet.Add is true only on the first tick outside, so each trip past the edge logs
        // once.
        if (_edgeRadLogged.Add(p.Id))
            Log.Info($"[edge] {p.Name} is {outside:F0} m past the map's edge: radiation {dps:F2} hp/s");
        ApplyDamage(p, dps * dt, null, 0, DamageType.Radiation, false, Vector3.Zero);
    }

    // === Entities ===
    public int EntityCount => _entities.Count;

    /// <summary>
    /// Post-increment hands out the current value and then advances it. AddEntity treats id 0 as
    /// unassigned.
    /// </summary>
    public uint NextId() => _nextId++;

    /// <summary>
    /// Floor, not truncation, so negative coordinates go to the lower cell: an X of -0.5 maps to
    /// cell -1, not 0.
    /// </summary>
    private static long CellOf(Vector3 p) =>
        CellKey.Of((int)MathF.Floor(p.X / AoiCell), (int)MathF.Floor(p.Z / AoiCell));

    /// <summary>
    /// Puts the entity in the dictionary, its grid cell and the colliders, then queues a spawn for
    /// each connected, map-ready player within the stream radius. Known.Add comes last in the
    /// condition, so it runs only for players in range, and only players who did not already know
    /// the id get a spawn.
    /// </summary>
    public SEntity AddEntity(NetEntity n, ItemContainer? items = null)
    {
        if (n.Id == 0u) n.Id = NextId();
        var e = new SEntity { Net = n, Items = items, Created = Time };
        _entities[n.Id] = e;
        e.Cell = CellOf(n.Pos);
        if (!_cells.TryGetValue(e.Cell, out HashSet<uint>? cell))
            _cells[e.Cell] = cell = new HashSet<uint>();
        cell.Add(n.Id);
        EntityColliders.Register(n, World, Buildings);
        foreach (ServerPlayer p in Players.Values)
        {
            if (p.MapReady && p.Connected
                && Vector3.DistanceSquared(ViewPos(p), n.Pos) < Cfg.StreamRadius * Cfg.StreamRadius
                && p.Known.Add(n.Id))
                p.PendingSpawn.Add(e);
        }
        DemoSpawned(e);
        return e;
    }

    /// <summary>
    /// Queues for every player who knows the entity. Repeated calls before a flush are collapsed by
    /// Distinct in FlushEntityMessages.
    /// </summary>
    public void MarkUpdated(SEntity e)
    {
        foreach (ServerPlayer p in Players.Values)
            if (p.Known.Contains(e.Id)) p.PendingUpdate.Add(e);
        DemoUpdated(e);
    }

    public void DestroyEntity(SEntity e, byte fx = 0)
    {
        // A false result from Remove makes a second destroy of the same entity a no-op.
        if (!_entities.Remove(e.Id)) return;
        if (_cells.TryGetValue(e.Cell, out HashSet<uint>? cell)) cell.Remove(e.Id);
        EntityColliders.Unregister(e.Net, World, Buildings);
        foreach (ServerPlayer looter in e.Looters.ToList()) StopLooting(looter);
        foreach (ServerPlayer p in Players.Values)
            if (p.Known.Remove(e.Id)) p.PendingDestroy.Add((e.Id, fx));
        DemoDestroyed(e, fx);
        // whatever was lying on it falls
        if (e.Kind is EntKind.Block or EntKind.Deployable
            || e.Kind == EntKind.Container && e.Net.Sub != (byte)LootKind.Ground)
            SettleDropsNear(e.Net.Pos, 4f);
    }

    /// <summary>
    /// True when any heat entity is strictly within 4 m. The squared check against 16 excludes the
    /// exact 4 m that EntitiesNear still returns.
    /// </summary>
    private bool ByCampfire(Vector3 p)
    {
        foreach (SEntity e in EntitiesNear(p, 4f))
            if (Climate.IsHeatEntity(e.Net) && Vector3.DistanceSquared(e.Net.Pos, p) < 16f) return true;
        return false;
    }

    /// <summary>
    /// Lazily walks every cell overlapping the circle's bounding square, then filters by true 3D
    /// distance. Ids left in a cell without an entity are skipped.
    /// </summary>
    public IEnumerable<SEntity> EntitiesNear(Vector3 p, float r)
    {
        int c0x = (int)MathF.Floor((p.X - r) / AoiCell);
        int c1x = (int)MathF.Floor((p.X + r) / AoiCell);
        int c0z = (int)MathF.Floor((p.Z - r) / AoiCell);
        int c1z = (int)MathF.Floor((p.Z + r) / AoiCell);
        for (int x = c0x; x <= c1x; x++)
        {
            for (int z = c0z; z <= c1z; z++)
            {
                if (!_cells.TryGetValue(CellKey.Of(x, z), out HashSet<uint>? cell)) continue;
                foreach (uint id in cell)
                {
                    if (_entities.TryGetValue(id, out SEntity? e) && Vector3.DistanceSquared(e.Net.Pos, p) <= r * r)
                        yield return e;
                }
            }
        }
    }

    /// <summary>Twice a second per player (staggered by id): spawn what came into range, forget what went well out
    /// of it. Buildings are never forgotten by distance.</summary>
    private void StreamAoi(ServerPlayer p)
    {
        if (Time < p.NextAoi) return;
        // The interval is 0.5 s plus 0.01 s per id mod 8. For example, id 13 waits 0.55 s, which
        // spreads players' scans across ticks.
        p.NextAoi = Time + 0.5 + p.Id % 8 * 0.01;
        Vector3 view = ViewPos(p);
        float radius = Cfg.StreamRadius;
        // Entities are forgotten only past the radius plus 40 m. This keeps an entity near the
        // edge from being spawned and destroyed over and over.
        float forgetSq = (radius + 40f) * (radius + 40f);
        // _aoiSeen and _aoiNew are shared scratch collections, cleared on every call.
        _aoiSeen.Clear();
        _aoiNew.Clear();
        foreach (SEntity e in EntitiesNear(view, radius))
        {
            _aoiSeen.Add(e.Id);
            if (p.Known.Add(e.Id)) _aoiNew.Add(e);
        }
        // Sorted with Order so that, within this batch, buildings go before blocks and attached
        // doors go last.
        _aoiNew.Sort((a, b) => Order(a).CompareTo(Order(b)));
        foreach (SEntity e in _aoiNew)
        {
            // a block's building goes out before the block
            if (e.Kind == EntKind.Block && Buildings.Blocks.TryGetValue(e.Id, out Block? block)
                && !p.Known.Contains(block.Building) && _entities.TryGetValue(block.Building, out SEntity? building))
            {
                // This path runs only when the building is outside the radius, because an in-range
                // building was already added to Known by the loop above.
                p.Known.Add(building.Id);
                p.PendingSpawn.Add(building);
            }
            p.PendingSpawn.Add(e);
        }
        // Removals are collected first because Known cannot change while it is being enumerated.
        // The list is created only when something is stale.
        List<uint>? stale = null;
        foreach (uint id in p.Known)
        {
            if (_aoiSeen.Contains(id)) continue;
            // Ids whose entity no longer exists are dropped too. Buildings are exempt from
            // distance forgetting.
            if (!_entities.TryGetValue(id, out SEntity? e))
                (stale ??= new List<uint>()).Add(id);
            else if (e.Kind != EntKind.Building && Vector3.DistanceSquared(e.Net.Pos, view) > forgetSq)
                (stale ??= new List<uint>()).Add(id);
        }
        if (stale == null) return;
        foreach (uint id in stale)
        {
            p.Known.Remove(id);
            p.PendingDestroy.Add((id, (byte)0));
        }
    }

    /// <summary>Spawn order: buildings, then blocks, then everything else, then what hangs on blocks.</summary>
    private static int Order(SEntity e)
    {
        switch (e.Kind)
        {
            case EntKind.Building: return 0;
            case EntKind.Block: return 1;
            default:
                // Deployables whose def deploys as a door or window bars rank 3, so they spawn
                // after the blocks they hang on.
                bool attached = e.Kind == EntKind.Deployable
                    && ItemDefs.Get(e.Net.Def)?.Deploy?.Kind is DeployKind.Door or DeployKind.WindowBars;
                return attached ? 3 : 2;
        }
    }

    /// <summary>
    /// Sends each queue as messages made of a code byte (103 spawn, 104 update, 105 destroy), a
    /// ushort count and that many records, then clears the queue.
    /// </summary>
    private void FlushEntityMessages(ServerPlayer p)
    {
        if (p.PendingSpawn.Count > 0)
        {
            // Sorted again because AddEntity appends in creation order, not spawn order.
            p.PendingSpawn.Sort((a, b) => Order(a).CompareTo(Order(b)));
            // Chunks of 120, so 250 spawns go out as 120, 120 and 10.
            for (int start = 0; start < p.PendingSpawn.Count; start += 120)
            {
                int count = Math.Min(120, p.PendingSpawn.Count - start);
                // _w is one shared writer, reset before each message and sent before the next
                // reset.
                _w.Reset();
                _w.Put((byte)103);
                _w.Put((ushort)count);
                for (int i = 0; i < count; i++) p.PendingSpawn[start + i].Net.Write(_w);
                p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
            }
            p.PendingSpawn.Clear();
        }
        if (p.PendingUpdate.Count > 0)
        {
            // Distinct removes repeat entries. The Known filter drops entities the player has
            // forgotten since they were queued.
            List<SEntity> updates = p.PendingUpdate.Distinct().Where(e => p.Known.Contains(e.Id)).ToList();
            for (int start = 0; start < updates.Count; start += 120)
            {
                int count = Math.Min(120, updates.Count - start);
                _w.Reset();
                _w.Put((byte)104);
                _w.Put((ushort)count);
                for (int i = 0; i < count; i++) updates[start + i].Net.Write(_w);
                p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
            }
            p.PendingUpdate.Clear();
        }
        if (p.PendingDestroy.Count > 0)
        {
            // Destroy records are only an id and a byte, so up to 500 fit in one message.
            for (int start = 0; start < p.PendingDestroy.Count; start += 500)
            {
                int count = Math.Min(500, p.PendingDestroy.Count - start);
                _w.Reset();
                _w.Put((byte)105);
                _w.Put((ushort)count);
                for (int i = 0; i < count; i++)
                {
                    _w.Put(p.PendingDestroy[start + i].Item1);
                    _w.Put(p.PendingDestroy[start + i].Item2);
                }
                p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
            }
            p.PendingDestroy.Clear();
        }
    }

    // === Containers and drops ===
    public SEntity CreateContainer(LootKind kind, Vector3 pos, float yaw, string name, int slots, List<Item>? items = null)
    {
        // Slots are clamped to 1..120 for ground bags and 1..48 otherwise. For example, 0 becomes
        // 1 and a 200-slot bag becomes 120. Items beyond the capacity are cut off by Take.
        var inv = new ItemContainer(Math.Clamp(slots, 1, kind == LootKind.Ground ? 120 : 48));
        if (items != null)
            foreach (Item it in items.Take(inv.Size)) inv.Add(it, null);
        // Only barrels get health. A MaxHealth of 0 makes DamageEntity ignore every other
        // container.
        float health = kind == LootKind.Barrel ? 50f : 0f;
        return AddEntity(new NetEntity
        {
            Kind = EntKind.Container, Pos = pos, Yaw = yaw, Sub = (byte)kind, Name = name,
            Health = health, MaxHealth = health,
        }, inv);
    }

    public SEntity DropItem(Item it, Vector3 pos)
    {
        // The dropped item sits in a one-slot container. The entity carries only its def, amount
        // and mods for display.
        var inv = new ItemContainer(1);
        inv[0] = it;
        Vector3 rest = RestPos(pos, 0.2f);
        var n = new NetEntity
        {
            Kind = EntKind.WorldItem, Pos = rest + new Vector3(0f, 0.05f, 0f), Yaw = _rng.Next() * MathF.Tau,
            Def = it.DefId, Amount = it.Amount,
        };
        List<ushort>? mods = it.Mods;
        // An empty mods list is sent as null.
        n.Mods = mods != null && mods.Count > 0 ? mods.ToArray() : null;
        return AddEntity(n, inv);
    }

    public void DamageEntity(SEntity e, float dmg, ServerPlayer? by, Vector3 at)
    {
        // Deployables with def 544 have no health path: positive hits go to TargetHit and nothing
        // else happens.
        if (e.Kind == EntKind.Deployable && e.Net.Def == 544)
        {
            if (dmg > 0f) TargetHit(e, dmg, by, at);
            return;
        }
        // No damage reaches entities flagged World, entities with no MaxHealth, or anything
        // MissionShrugsOff exempts.
        if (dmg <= 0f || e.Net.World) return;
        if (e.Net.MaxHealth <= 0f) return;
        if (MissionShrugsOff(e)) return;
        e.Net.Health -= dmg;
        e.LastDamaged = Time;
        // The attacker gets a Hit event with Flags 4.
        if (by != null)
            Event(by, new GameEvent { Kind = EvKind.Hit, A = by.Id, B = 0, Value = dmg, Flags = 4 });
        if (e.Net.Health > 0f)
        {
            MarkUpdated(e);
            return;
        }
        switch (e.Kind)
        {
            case EntKind.Container:
                // Barrels and crates scatter each item within ±0.8 m and 0.3 m up. DropItem then
                // lowers each item to its rest height. Other containers fall through to a plain
                // destroy.
                if (e.Net.Sub == (byte)LootKind.Barrel || e.Net.Sub == (byte)LootKind.Crate)
                {
                    if (e.Items != null)
                    {
                        foreach (Item it in e.Items.Items.ToList())
                            DropItem(it, e.Net.Pos + new Vector3(_rng.Range(-0.8f, 0.8f), 0.3f, _rng.Range(-0.8f, 0.8f)));
                    }
                    DestroyEntity(e, 1);
                    return;
                }
                break;
            case EntKind.Block:
                DestroyBlock(e, 1);
                return;
            case EntKind.Deployable:
                // A non-empty deployable leaves a ground bag named Broken box of the same size,
                // capped at 120 slots.
                if (e.Items != null && !e.Items.IsEmpty)
                    CreateContainer(LootKind.Ground, RestPos(e.Net.Pos + new Vector3(0f, 0.1f, 0f), 0.35f), 0f,
                        "Broken box", e.Items.Size, e.Items.Items.ToList());
                DestroyEntity(e, 1);
                return;
        }
        DestroyEntity(e, 1);
    }

    /// <summary>Remove a building block, then whatever no longer stands without it (and the doors on those).</summary>
    public void DestroyBlock(SEntity e, byte fx)
    {
        // An entity not registered as a block is just destroyed.
        if (!Buildings.Blocks.TryGetValue(e.Id, out Block? block))
        {
            DestroyEntity(e, fx);
            return;
        }
        uint building = block.Building;
        if (Buildings.DoorOn.TryGetValue(e.Id, out uint doorId) && _entities.TryGetValue(doorId, out SEntity? door))
            DestroyEntity(door, fx);
        DestroyEntity(e, fx);
        // Positions of everything that fell are collected for BreakUnsupported.
        var fallen = new List<Vector3> { e.Net.Pos };
        // Each Recompute returns the blocks that have lost support. Removing them can unsupport
        // more, so this repeats until none are left or 20 passes have run. Collapsed pieces use fx
        // 2.
        for (int pass = 0; pass < 20; pass++)
        {
            List<Block> loose = Buildings.Recompute(building);
            if (loose.Count == 0) break;
            foreach (Block b in loose)
            {
                if (!_entities.TryGetValue(b.Id, out SEntity? be)) continue;
                if (Buildings.DoorOn.TryGetValue(b.Id, out uint looseDoorId) && _entities.TryGetValue(looseDoorId, out SEntity? looseDoor))
                    DestroyEntity(looseDoor, 2);
                DestroyEntity(be, 2);
                fallen.Add(be.Net.Pos);
            }
        }
        BreakUnsupported(fallen);
        // A building with no BlocksOf entry loops over an empty list.
        foreach (uint id in Buildings.BlocksOf.GetValueOrDefault(building) ?? new List<uint>())
        {
            if (_entities.TryGetValue(id, out SEntity? rest))
                rest.Net.Health = MathF.Min(rest.Net.Health, rest.Net.MaxHealth);
        }
        // The building entity and its BlocksOf entry go away once it has no blocks left.
        if (Buildings.BlocksOf.TryGetValue(building, out List<uint>? left) && left.Count == 0
            && _entities.TryGetValue(building, out SEntity? be2))
        {
            DestroyEntity(be2, 0);
            Buildings.BlocksOf.Remove(building);
        }
    }

    // === Traps ===
    private void TickEntities()
    {
        // Runs on every sixth tick only, and auto turrets tick at the same rate.
        if (Tick % 6u != 0u) return;
        TickAutoTurrets();
        var gunTraps = _entities.Values.Where(e =>
        {
            if (e.Kind != EntKind.Deployable) return false;
            ItemDef? def = ItemDefs.Get(e.Net.Def);
            if (def == null) return false;
            return def.Deploy?.Kind == DeployKind.ShotgunTrap;
        }).ToList();
        foreach (SEntity e in gunTraps)
        {
            if (Time < e.NextFire || e.Ammo <= 0) continue;
            Vector3 origin = e.Net.Pos + new Vector3(0f, 0.7f, 0f);
            // Picks the first player in dictionary order who is alive, on another team, walking or
            // swimming, within 6 m, and in line of sight at chest height. The trap itself is
            // ignored for the sight check.
            ServerPlayer? target = Players.Values.FirstOrDefault(p =>
                p.Alive && p.Team != e.Net.Team
                && p.Move.Mode is MoveMode.Walk or MoveMode.Swim
                && Vector3.Distance(p.Move.Pos, e.Net.Pos) < 6f
                && World.LineOfSight(origin, p.Move.Pos + new Vector3(0f, 1f, 0f), e.Id));
            if (target == null) continue;
            // The trap waits 0.6 s and spends one ammo per volley, however many pellets it fires.
            e.NextFire = Time + 0.6;
            e.Ammo--;
            Vector3 dir = Vector3.Normalize(target.Move.Pos + new Vector3(0f, 1f, 0f) - origin);
            Dictionary<string, float>? values = ItemDefs.Get("guntrap")?.R?.Deploy?.Values;
            // Pellet count and cone come from the guntrap def's deploy values, defaulting to 9 and
            // 8.
            int pellets = values != null && values.TryGetValue("numPellets", out float np) ? (int)np : 9;
            float cone = values != null && values.TryGetValue("aimCone", out float ac) ? ac : 8f;
            WeaponDef weapon = ItemDefs.Get("shotgun.pump").Weapon;
            // One seed feeds the Shot event and every pellet's spread and speed, and the same cone
            // value is sent in the event.
            uint seed = (uint)_rng.NextU64();
            EventAll(new GameEvent
            {
                Kind = EvKind.Shot, A = 0, Def = ItemDefs.Get("shotgun.pump").Id, Pos = origin, Dir = dir,
                Seed = seed, Value = cone,
            }, origin, 300f, null, null);
            for (int i = 0; i < pellets; i++)
            {
                // Pellets use the pump shotgun's stats and last 2 s. Their owner is the trap owner
                // if that player is in Players, otherwise null.
                _projectiles.Add(new Projectile
                {
                    Pos = origin,
                    Vel = Spread.Apply(dir, cone, seed, i, (RCurve?)null) * Ballistics.Speed(weapon, seed, i),
                    Owner = Players.GetValueOrDefault(e.Owner),
                    Weapon = ItemDefs.Get("shotgun.pump").Id,
                    IgnoreEntity = e.Id,
                    Damage = weapon.Damage,
                    HeadMul = weapon.HeadMul,
                    DamageTypes = weapon.DamageTypes,
                    Bones = weapon.Bones,
                    Drag = weapon.Drag,
                    GravityMul = weapon.GravityMul,
                    Life = Time + 2d,
                });
            }
        }
    }

    private void CheckTraps(ServerPlayer p)
    {
        // The list copy is required because DestroyEntity removes ids from the grid cells that
        // EntitiesNear is iterating.
        foreach (SEntity e in EntitiesNear(p.Move.Pos, 1.5f).ToList())
        {
            if (e.Kind != EntKind.Deployable || e.Net.Team == p.Team) continue;
            DeployKind? kind = ItemDefs.Get(e.Net.Def)?.Deploy?.Kind;
            float dist = MathX.Dist2D(e.Net.Pos, p.Move.Pos);
            // Distances are horizontal only: landmines trigger under 0.7 m and bear traps under
            // 0.5 m. Traps on the player's own team are skipped above.
            if (kind == DeployKind.Landmine && dist < 0.7f)
            {
                // The mine is removed before it explodes, at 0.1 m above its position.
                DestroyEntity(e, 1);
                Explode(e.Net.Pos + new Vector3(0f, 0.1f, 0f),
                    new ExplosiveDef { PlayerDamage = 130f, Radius = 2.5f, BuildingDamage = 20f },
                    Players.GetValueOrDefault(e.Owner), e.Net.Def, 0);
            }
            else if (kind == DeployKind.BearTrap && dist < 0.5f)
            {
                DestroyEntity(e, 1);
                ApplyDamage(p, DamageModel.Player(DamageModel.OneType(14, 50f), HitArea.Leg, null, p.Inv, 1f),
                    Players.GetValueOrDefault(e.Owner), e.Net.Def, DamageType.Trap, false, Vector3.UnitY);
            }
        }
    }

    // === Supply drops ===
    private void SpawnAirdrop()
    {
        // Without a zone, no drop is spawned.
        if (_zone == null) return;
        ZoneState zone = _zone.State;
        for (int attempt = 0; attempt < 30; attempt++)
        {
            float angle = _rng.Next() * MathF.Tau;
            // The square root gives an even spread over the area within 80% of the next zone's
            // radius. A random 0.25 lands at 0.4 of that radius.
            float dist = zone.NextRadius * 0.8f * MathF.Sqrt(_rng.Next());
            float x = zone.NextCenter.X + MathF.Cos(angle) * dist;
            // The zone center's Y component is used as the world Z.
            float z = zone.NextCenter.Y + MathF.Sin(angle) * dist;
            // Tries up to 30 points for land. If all 30 fail, no drop and no announcement happen.
            if (!this.Map.IsLand(x, z)) continue;
            // Starts 320 m above the terrain and falls at 6 m/s, so it takes about 53 s to land.
            var start = new Vector3(x, this.Map.Height(x, z) + 320f, z);
            _objects.Add(new SObject { Id = NextId(), Def = 0, Kind = 2, Pos = start, Vel = new Vector3(0f, -6f, 0f) });
            EventAll(new GameEvent { Kind = EvKind.AirdropIncoming, Pos = new Vector3(x, this.Map.Height(x, z), z) },
                null, 0f, null, null);
            Announce("A supply drop is incoming - check your map");
            return;
        }
    }

    private void SupplySignal(Vector3 at, ServerPlayer? by)
    {
        float ground = this.Map.Height(at.X, at.Z);
        // The smoke spot is never below the terrain.
        var spot = new Vector3(at.X, MathF.Max(ground, at.Y), at.Z);
        EventAll(new GameEvent { Kind = EvKind.SupplySmoke, Pos = spot, Flags = 1 }, spot, 1500f, null, null);
        // The drop starts 260 m above the smoke, about 43 s of fall at 6 m/s.
        _objects.Add(new SObject
        {
            Id = NextId(), Def = 0, Kind = 2, Pos = spot + new Vector3(0f, 260f, 0f), Vel = new Vector3(0f, -6f, 0f),
        });
        EventAll(new GameEvent { Kind = EvKind.AirdropIncoming, Pos = spot }, null, 0f, null, null);
        Announce(by != null
            ? by.Name + " threw a supply signal - a supply drop is coming down on the smoke"
            : "A supply drop is coming down on the smoke");
    }

    /// <summary>Moves a falling supply drop; true once it has landed and turned into a container.</summary>
    private bool TickAirdrop(SObject o)
    {
        // A fixed 1/30 s step per call, so at 6 m/s it drops 0.2 m each time.
        o.Pos += o.Vel * (1f / 30f);
        float ground = World.GroundHeight(o.Pos.X, o.Pos.Z, 0.8f, o.Pos.Y + 1f, new List<Box>());
        // Returns false while it is still above the ground probed from 1 m over it.
        if (o.Pos.Y > ground) return false;
        List<Item> loot = Loot.Roll(LootKind.Airdrop, _rng);
        // HookLoot receives the rolled list before the container is built from it.
        HookLoot(LootKind.Airdrop, o.Pos, loot);
        CreateContainer(LootKind.Airdrop, new Vector3(o.Pos.X, ground, o.Pos.Z), 0f, "Supply Drop", 18, loot);
        EventAll(new GameEvent
        {
            Kind = EvKind.SupplySmoke, Pos = new Vector3(o.Pos.X, ground + 0.8f, o.Pos.Z), Flags = 2,
        }, o.Pos, 1500f, null, null);
        return true;
    }

    private void NoteDeathWear(ServerPlayer v)
    {
        // Stores up to the first 8 worn item defs by victim id, replacing any earlier entry.
        _deathWear[v.Id] = v.Inv.Wear.Items.Select(i => i.DefId).Take(8).ToArray();
    }
}

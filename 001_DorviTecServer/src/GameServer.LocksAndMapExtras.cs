using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    // ---------------------------------------------------------------------
    // Lock and key: a code lock opens for whoever entered its code; a
    // key-lock door opens for the team and for anyone carrying its key.

    bool Solo => _mode == GameMode.Solo;

    public DoorLock? LockOf(uint door) => _locks.GetValueOrDefault(door);

    bool CarriesKey(ServerPlayer p, int number)
    {
        // Only main, belt and pack are searched. The key's number is stored in its Ammo field, so
        // keys with another number don't open this lock.
        foreach (var i in p.Inv.Main.Slots.Concat(p.Inv.Belt.Slots).Concat(p.Inv.Pack.Slots))
            if (i is not null && i.DefId == 552 && i.Ammo == number) return true;
        return false;
    }

    void LockFx(SEntity door, byte what)
    {
        // Knocks, the green light, the red refusal: heard by whoever stands near.
        EventAll(new GameEvent
        {
            Kind = EvKind.LockFx, Pos = door.Net.Pos + Vector3.UnitY, Flags = what,
            A = (ushort)(door.Net.Sub & 3),
        }, door.Net.Pos, 30f);
    }

    bool DoorMayOpen(ServerPlayer p, SEntity e)
    {
        if (!_locks.TryGetValue(e.Id, out var l)) return true;
        // This must run before CanOpen. An unset code lock shows the setting keypad to an
        // authorized human instead of opening. Bots never see the keypad here.
        if (l.Kind == LockKind.Code && !l.Locked && !p.Bot && l.IsAuthorized(p.Id, p.Team, Solo))
        {
            // A code lock with no code yet opens the keypad for whoever may set it.
            SendLockPrompt(p, e.Id, true);
            LockFx(e, 5);
            return false;
        }
        if (l.CanOpen(p.Id, p.Team, Solo, n => CarriesKey(p, n), p.Bot)) return true;
        if (l.Kind == LockKind.Code) { SendLockPrompt(p, e.Id, false); LockFx(e, 5); }
        else { Notice(p, "Locked. It opens with its key."); LockFx(e, 5); }
        return false;
    }

    void SendLockPrompt(ServerPlayer p, uint door, bool @set)
    {
        if (!p.Connected) return;
        _w.Reset(); _w.Put((byte)Msg.LockPrompt); _w.Put(door); _w.Put(@set);
        p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
    }

    bool PlayerDoor(uint id, out SEntity e)
    {
        if (_entities.TryGetValue(id, out e!) && e!.Kind == EntKind.Deployable)
            return ItemDefs.Get(e.Net.Def)?.Deploy?.Kind == DeployKind.Door;
        return false;
    }

    void OnLockPlace(ServerPlayer p, uint doorId, int slot)
    {
        if (!p.Standing || slot is < 0 or >= 6) return;
        var lockItem = p.Inv.Belt[slot];
        if (lockItem is null || lockItem.DefId is not (550 or 551)) return;
        if (!PlayerDoor(doorId, out var door)) { Notice(p, "Locks go on doors."); return; }
        if (!InReach(p, door!.Net.Pos + Vector3.UnitY * 0.3f, 3.2f, door.Id, 1f, door.Net.Ref, 1.4f)) { Notice(p, "Too far away."); return; }
        // Both the door's Sub bits and the lock map are checked, so either record alone blocks a
        // second lock.
        if (Locks.KindOf(door.Net.Sub) != LockKind.None || _locks.ContainsKey(door.Id)) { Notice(p, "That door already has a lock."); return; }
        // In solo only the door's owner may lock it. Otherwise the door's team or its owner may.
        if (!(Solo ? door.Owner == p.Id : door.Net.Team == p.Team || door.Owner == p.Id))
        { Notice(p, "You can only lock your own doors."); return; }
        var kind = lockItem.DefId == 550 ? LockKind.Key : LockKind.Code;
        // Lock kinds are fixed by item: 550 places a key lock and anything else that passed the
        // check above places a code lock. When the stack survives, only Version is bumped because
        // the slot keeps the same item.
        if (--lockItem.Amount <= 0) p.Inv.Belt[slot] = null;
        else p.Inv.Belt.Version++;
        var dl = new DoorLock { Kind = kind, Owner = p.Id, Team = p.Team };
        _locks[door.Id] = dl;
        if (kind == LockKind.Key)
        {
            // Each key lock takes the next number, so keys for different locks never match each
            // other.
            dl.KeyNumber = _nextKeyNumber++;
            // The first key goes to the locker, or to the ground if there is no room.
            if (p.Inv.Give(new Item(552, 1) { Ammo = dl.KeyNumber }) > 0)
                DropItem(new Item(552, 1) { Ammo = dl.KeyNumber }, p.Move.Pos + Vector3.UnitY);
            Notice(p, "Key lock placed: your team opens it, anyone else needs its key (you have it).");
        }
        else Notice(p, "Code lock placed: choose its 4-digit code.");
        door.Net.Sub = Locks.Sub(kind, dl.Locked);
        MarkUpdated(door);
        LockFx(door, 4);
        if (kind == LockKind.Code) SendLockPrompt(p, door.Id, true); // straight to setting
    }

    void OnLockCode(ServerPlayer p, uint doorId, string code, bool set)
    {
        // A world keypad first, if you are standing at one; setting a code is
        // for door locks only.
        if (!set && MapLockCode(p, doorId, code)) return;
        if (!p.Standing || !PlayerDoor(doorId, out var door)) return;
        if (!_locks.TryGetValue(door!.Id, out var dl) || dl.Kind != LockKind.Code) return;
        if (!InReach(p, door.Net.Pos + Vector3.UnitY * 0.3f, 4.2f, door.Id, 1f, door.Net.Ref, 1.4f)) { Notice(p, "Too far away."); return; }
        if (!Locks.ValidCode(code)) { Notice(p, "The code is four digits."); return; }
        if (set)
        {
            // Setting a code rebuilds the authorized list to hold only the setter. Team mates who
            // could open before must now enter the code once.
            if (!dl.IsAuthorized(p.Id, p.Team, Solo)) return; // only the locker sets
            dl.Code = code;
            dl.Authorized.Clear();
            dl.Authorized.Add(p.Id); // setter keeps their access; anyone else asks
            dl.Wrong = 0;
            door.Net.Sub = Locks.Sub(LockKind.Code, true);
            MarkUpdated(door);
            LockFx(door, 3);
            Notice(p, Solo
                ? "Code set: " + code + ". Anyone else must enter it to open this door."
                : "Code set: " + code + ". Everyone else, your team mates too, enters it once to open this door.");
            return;
        }
        // On Wrong, openFor is the amount of shock damage dealt to the player.
        switch (dl.TryCode(p.Id, code, Time, out var openFor))
        {
            case DoorLock.CodeResult.Open:
                // One correct entry authorizes the player; the door swings now.
                LockFx(door, 0);
                // Only a closed door is swung. An open door just gets the light.
                if (door.Net.State == 0)
                {
                    door.Net.State = DoorOpenState(door, p);
                    // Colliders are refreshed before the swing is broadcast, so movement matches
                    // the new state.
                    EntityColliders.Refresh(door.Net, World, Buildings);
                    MarkUpdated(door);
                    EventAll(new GameEvent { Kind = EvKind.Door, Pos = door.Net.Pos, Flags = door.Net.State },
                             door.Net.Pos, 50f);
                }
                break;
            case DoorLock.CodeResult.Wrong:
                LockFx(door, 2);
                LockFx(door, 1);
                ApplyDamage(p, openFor, null, 551, DamageType.Trap, false, Vector3.Zero);
                Notice(p, "Wrong code.");
                break;
            case DoorLock.CodeResult.LockedOut:
                LockFx(door, 1);
                Notice(p, "The keypad is locked out for a while (too many wrong codes).");
                break;
        }
    }

    /// <summary>Which way a door swings open: away from the player, or the default outside a building.</summary>
    byte DoorOpenState(SEntity door, ServerPlayer p)
    {
        if (!(Buildings.Blocks.TryGetValue(door.Net.Ref, out var blk) &&
              Buildings.Buildings.TryGetValue(blk.Building, out var bld)))
            return 1;
        return DoorSwing.AwayFrom(bld, blk, p.Move.Pos);
    }

    // ---------------------------------------------------------------------

    // Map extras: loot profiles, NPC spawners and vehicles from the map's
    // extra data. All of it is off without it.
    MapExtras? Extras => Map?.Extras;
    bool ExtrasOn => Cfg.MapExtras && Extras is not null && Extras.Any;

    /// <summary>A loot item straight from the files, by item shortname.</summary>
    static Item? ExtItem(string shortName, int amount, ExtItemDetails? x, ulong skin = 0)
    {
        var d = ItemDefs.Get(shortName);
        if (d is null) return null;
        var it = new Item(d.Id, Math.Clamp(amount, 1, Math.Max(1, d.MaxStack) * 64), d.Weapon?.MagSize ?? 0);
        if (x is not null && d.Weapon is not null && x.AmmoAmount > 0)
            it.Ammo = Math.Min(d.Weapon.MagSize, x.AmmoAmount);
        return it;
    }

    // The map's own spawn kit: worn items to the wear slots, belt items to the
    // belt, the rest wherever they fit. NPCs get none; unknown items are skipped.
    void GiveMapLoadout(ServerPlayer p)
    {
        if (!ExtrasOn || Extras!.Loadout is not { } lo || p.Npc) return;
        foreach (var li in lo.Items)
        {
            var it = ExtItem(li.Short, li.Amount, li.X, li.Skin);
            if (it is null) continue;
            var d = ItemDefs.Get(it.DefId)!;
            // Add returns what is left over. Anything the wear or belt slots did not fully take
            // falls through to Give.
            if (li.Where == "wear" && d.Attire is not null && p.Inv.Wear.Add(it) <= 0) continue;
            if (li.Where == "belt" && p.Inv.Belt.Add(it) <= 0) continue;
            p.Inv.Give(it);
        }
    }

    // Roll a world container's profile. Falls back to the loot tables if the
    // profile listed items but none came out usable.
    List<Item> RollProfile(ExtLootProfile prof, LootKind kind, Rng rng)
    {
        var list = new List<Item>();
        foreach (var (li, amount) in prof.Roll(rng))
        {
            var it = ExtItem(li.Short, amount, li.X);
            if (it is not null) list.Add(it);
        }
        // An empty profile gives an empty box. Only a profile whose items all failed falls back to
        // the loot tables.
        if (list.Count <= 0 && prof.Items.Count != 0) return Loot.Roll(kind, rng);
        return list;
    }

    // A world container rolled from its profile, placed at its prefab spot.
    SEntity MakeProfileBox(ProfileBox b, Rng rng)
    {
        var items = RollProfile(b.Profile, b.Kind, rng);
        // The box is never smaller than its roll, so no rolled item is lost.
        int size = Math.Max(items.Count, b.Kind switch
        {
            LootKind.Barrel => 6,
            LootKind.Crate => 8,
            LootKind.Military => 10, _ => 12,
        });
        var e = CreateContainer(b.Kind, b.Prefab.Pos, MapExtras.YawOf(b.Prefab.Euler.Y), "", size, items);
        b.Entity = e.Id;
        // Refresh is in minutes, at least 1, with hi never below lo. A RefreshMin and RefreshMax
        // of 0 both become 1, which refills after 60 seconds.
        float lo = Math.Max(1, b.Profile.RefreshMin), hi = Math.Max(lo, b.Profile.RefreshMax);
        b.RefillAt = Time + rng.Range(lo, hi) * 60.0;
        return e;
    }

    int SpawnProfileLoot(Rng rng)
    {
        // The list is cleared even when extras are off, so stale boxes from a previous map never
        // tick.
        _profileBoxes.Clear();
        if (!ExtrasOn || Extras!.Loot.Count == 0) return 0;
        // Map entities with respawn times override the spawn timing below.
        var overrides = new Dictionary<MapPrefab, ExtEntity>();
        foreach (var o in Extras.Entities)
            if (o.Match is not null && o.RespawnMax > 0) overrides[o.Match] = o;
        foreach (var p in Map.Prefabs)
        {
            string tag = MapExtras.ProfileTag(p.Category);
            if (tag.Length == 0 || !Extras.Loot.TryGetValue(tag, out var prof)) continue;
            // Vending machines get no profile loot.
            if ((p.Path ?? "").Contains("vending", StringComparison.OrdinalIgnoreCase)) continue;
            var b = new ProfileBox
            {
                Prefab = p, Profile = prof,
                Kind = LootSpawns.KindOf(p.Path) is { } k && k != LootKind.Corpse ? k : LootKind.Crate,
                RespawnMin = Math.Max(1, prof.RespawnMin), RespawnMax = Math.Max(1, prof.RespawnMax),
            };
            if (overrides.TryGetValue(p, out var o))
            {
                // The override minimum may go down to half a minute, below the profile's 1 minute.
                b.RespawnMin = Math.Max(0.5f, o.RespawnMin);
                b.RespawnMax = Math.Max(b.RespawnMin, o.RespawnMax);
            }
            MakeProfileBox(b, rng);
            _profileBoxes.Add(b);
        }
        return _profileBoxes.Count;
    }

    void TickProfileLoot()
    {
        // This runs at most once every 5 seconds.
        if (_profileBoxes.Count == 0 || Time - _profileTick < 5.0) return;
        _profileTick = Time;
        foreach (var b in _profileBoxes)
        {
            if (!_entities.TryGetValue(b.Entity, out var e)) // looted away
            {
                // RespawnAt 0 means no time has been set yet. The first pass after the box
                // vanishes only schedules a respawn in minutes. A later pass spawns it once due
                // and no live non-NPC player is within range.
                if (b.RespawnAt == 0) b.RespawnAt = Time + _rng.Range(b.RespawnMin, MathF.Max(b.RespawnMin, b.RespawnMax)) * 60.0;
                else if (Time >= b.RespawnAt && !Players.Values.Any(q =>
                             q.Alive && !q.Npc && Vector3.DistanceSquared(q.Move.Pos, b.Prefab.Pos) < 900f))
                {
                    b.RespawnAt = 0;
                    MakeProfileBox(b, _rng);
                }
                continue;
            }
            if (Time < b.RefillAt || e.Items is null) continue;
            // A box being looted is not refilled.
            if (Players.Values.Any(p => p.Looting == e)) continue; // mid-loot; try again next pass
            var fresh = RollProfile(b.Profile, b.Kind, _rng);
            // Every slot is overwritten. Rolled items beyond Size are discarded, and leftover
            // slots are cleared.
            for (int i = 0; i < e.Items.Size; i++) e.Items[i] = i < fresh.Count ? fresh[i] : null;
            float lo = Math.Max(1, b.Profile.RefreshMin), hi = Math.Max(lo, b.Profile.RefreshMax);
            b.RefillAt = Time + _rng.Range(lo, hi) * 60.0;
            if (e.Net.State != 0) { e.Net.State = 0; MarkUpdated(e); }
        }
    }

    // One spawn: a scientist armed and moving the way the spawner says, a
    // boss when its type asks.
    ServerPlayer MakeMapNpc(ExtNpcSpawner s)
    {
        // Out-of-range types use the nearest table entry.
        var (name, hp, roam, sense) = ExtNpcSpawner.Types[Math.Clamp(s.Type, 0, ExtNpcSpawner.Types.Length - 1)];
        string? gun = NpcGuns[Math.Clamp(s.Type, 0, NpcGuns.Length - 1)]
            .Where(g => ItemDefs.Get(g) is not null).OrderBy(_ => _rng.Next()).FirstOrDefault();
        var spot = s.Pos;
        if (_prefabCol is not null) // settle onto the floor below, unless that is a long drop
        {
            var fl = RestPos(spot + new Vector3(0f, 0.3f, 0f), 0.4f);
            // A fall of 2 m or more keeps the spawner's own height.
            if (spot.Y - fl.Y < 2f) spot = fl;
        }
        else spot.Y = MathF.Max(spot.Y, Map.Height(spot.X, spot.Z));
        var p = AddScientist(spot, heavy: s.Type == 2, gun, hp,
                             patrol: MathF.Max(4f, MathF.Min(s.Roam > 0 ? s.Roam : roam, 50f) * 0.5f), _rng);
        p.Name = name;
        var sc = _scientists.LastOrDefault(q => q.P == p);
        // Without a scientist record the NPC keeps AddScientist's defaults.
        if (sc is null) return p;
        sc.Sleeps = true; // asleep until something wakes it
        sc.Sight = Math.Clamp(s.Sense > 0 ? s.Sense : sense, 8f, 120f);
        if (s.PathEntity != 0) // explicit waypoints are walked as the map drew them
        {
            var path = Extras!.NpcPaths.FirstOrDefault(q => q.EntityId == s.PathEntity);
            // A path needs at least two nodes. Otherwise the zone below applies.
            if (path is { Nodes: { Count: > 1 } })
            {
                sc.Path = path.Nodes; sc.PathLoop = path.Loop;
                sc.PathStop = path.AtEnd == 2; // stays at the end
                // The longest wait is used at every node.
                sc.PathWait = path.Waits.Count > 0 ? path.Waits.Max() : 0f;
                // The walk starts at the node nearest the spawn spot.
                int at = 0;
                for (int i = 1; i < path.Nodes.Count; i++)
                    if (Vector3.DistanceSquared(path.Nodes[i], spot) < Vector3.DistanceSquared(path.Nodes[at], spot)) at = i;
                sc.PathAt = at;
                sc.Speed = path.Speed switch { 1 => 35, 2 => 60, >= 3 => 100, _ => 70 };
                sc.Run = path.Speed >= 4; // Run speed
                return p;
            }
        }
        // The spawner's own zone, or an open one it stands in: the scientist
        // wanders its move points instead of a sphere.
        var z = s.AiZone != 0
            ? Extras!.AiZones.FirstOrDefault(q => q.Id == s.AiZone)
            : Extras!.AiZones.FirstOrDefault(q => !q.LinkedOnly && q.Contains(spot));
        if (z is { MovePoints.Count: > 0 }) sc.MovePoints = z.MovePoints;
        return p;
    }

    void SpawnMapNpcs()
    {
        _mapNpcs.Clear();
        if (!ExtrasOn || Extras!.Npcs.Count == 0) return;
        foreach (var s in Extras.Npcs)
            _mapNpcs.Add(new MapNpc { S = s, P = MakeMapNpc(s) });
        Log.Game($"map NPC spawners: {_mapNpcs.Count} ({string.Join(", ", _mapNpcs.GroupBy(n => n.P.Name).Select(g => $"{g.Count()} {g.Key}"))})");
    }

    void TickMapNpcs()
    {
        // This runs every 2 seconds, and only while the match runs.
        if (_mapNpcs.Count == 0 || Time - _mapNpcTick < 2.0 || _phase != MatchPhase.Playing) return;
        _mapNpcTick = Time;
        foreach (var n in _mapNpcs)
        {
            if (n.P is not null && n.P.Alive && Players.ContainsKey(n.P.Id)) continue;
            // As with loot, 0 means unscheduled, so the first pass only sets the time. This delay
            // is in seconds, with no minutes conversion.
            if (n.RespawnAt == 0) { n.RespawnAt = Time + _rng.Range(MathF.Max(10f, n.S.RespawnMin), MathF.Max(10f, n.S.RespawnMax)); continue; }
            if (Time < n.RespawnAt) continue;
            // Not where a player can see them appear.
            if (Players.Values.Any(q => q.Alive && !q.Npc && Vector3.DistanceSquared(q.Move.Pos, n.S.Pos) < 900f)) continue;
            // The dead or missing NPC is removed from both _scientists and Players before its
            // replacement is made, so it is never counted twice.
            if (n.P is not null) { _scientists.RemoveAll(s => s.P == n.P); Players.Remove(n.P.Id); }
            n.P = MakeMapNpc(n.S);
            n.RespawnAt = 0;
        }
    }

    // The ride kind a vehicle prefab path names, if any.
    static VehicleType? VehicleOfPath(string path)
    {
        // Only the lowercase file name is matched, and the first hit wins. For example,
        // "motorbike_sidecar" gives Sidecar because sidecar is tested before motorbike.
        string s = Path.GetFileNameWithoutExtension(path ?? "").ToLowerInvariant();
        if (s.Contains("scraptransport")) return VehicleType.ScrapHeli;
        if (s.Contains("minicopter") || s.Contains("attackhelicopter")) return VehicleType.Minicopter;
        if (s.Contains("rhib")) return VehicleType.RHIB;
        if (s.Contains("rowboat") || s.Contains("tugboat")) return VehicleType.Rowboat;
        if (s.Contains("kayak")) return VehicleType.Kayak;
        if (s.Contains("snowmobile")) return VehicleType.Snowmobile;
        if (s.Contains("horse")) return VehicleType.Horse;
        if (s.Contains("pedalbike") || s.Contains("pedaltrike")) return VehicleType.PedalBike;
        if (s.Contains("sidecar")) return VehicleType.Sidecar;
        return s.Contains("motorbike") ? VehicleType.Motorbike : null;
    }

    int SpawnMapVehicles()
    {
        if (!ExtrasOn) return 0;
        int n = 0;
        foreach (var m in Extras!.Vehicles)
        {
            if (VehicleOfPath(m.Prefab) is not { } vt) continue;
            AddVehicle(VehicleDefs.Get(vt), m.Pos + Vector3.UnitY * 0.3f, MapExtras.YawOf(m.Euler.Y));
            n++;
        }
        return n;
    }

    /// <summary>
    /// UDP front door for server browsers: a seven byte tag in, the status JSON back.
    /// </summary>
    async Task QueryLoop()
    {
        // StopListing disposes and nulls _query. The pending ReceiveAsync then throws
        // ObjectDisposedException, which ends the loop.
        while (Running && _query is not null)
        {
            try
            {
                var got = await _query!.ReceiveAsync();
                // Only the first seven bytes are compared. Anything after the tag is ignored.
                if (got.Buffer.Length < 7) continue;
                if (Encoding.ASCII.GetString(got.Buffer, 0, 7) != "RRQUERY") continue;
                // Limited per address string, so different ports on one host share a budget.
                if (!_queryLimit.Allow(got.RemoteEndPoint.Address.ToString(), _queryClock.Elapsed.TotalSeconds)) continue;
                // This takes a snapshot under the lock because TickListing replaces the string
                // from the game tick.
                string body; lock (_statusLock) body = _statusCache;
                var bytes = Encoding.UTF8.GetBytes(body);
                await _query.SendAsync(bytes, bytes.Length, got.RemoteEndPoint);
            }
            catch (ObjectDisposedException) { break; }
            catch { /* a malformed datagram answers nothing */ }
        }
    }

    void TickListing()
    {
        TickStatsReport();
        // The status is costly to build, so it refreshes only every 30 ticks
        // regardless of who has listed this server.
        if (Tick % 30 == 0 || _statusCache == "{}")
        {
            var fresh = StatusJson();
            lock (_statusLock) _statusCache = fresh;
        }
        if (!Cfg.Public || string.IsNullOrWhiteSpace(Cfg.MasterUrl) || Time < _nextHeartbeat) return;
        // The next time is set before posting, so a failing list is retried only a minute later.
        _nextHeartbeat = Time + 60;
        string json; lock (_statusLock) json = _statusCache;
        // Not awaited. Heartbeat catches and logs its own failures.
        _ = Heartbeat(json);
    }

    async Task Heartbeat(string json)
    {
        try
        {
            var r = await _http.PostAsync(Cfg.MasterUrl + "?heartbeat=1",
                new StringContent(json, Encoding.UTF8, "application/json"));
            if (!r.IsSuccessStatusCode)
                Log.Warn($"server list: {Cfg.MasterUrl} answered {(int)r.StatusCode}");
        }
        catch (Exception ex) { Log.Warn("server list: " + ex.Message); }
    }

    /// <summary>Stop answering queries.</summary>
    void StopListing()
    {
        // Errors while disposing are ignored. _query is cleared either way.
        try { _query?.Dispose(); } catch { }
        _query = null;
    }
}

/*
 * Runs admin tools (periodic ESP snapshots, vanish, unlimited stamina and the per-player rule
 * flags), ammo-type switching, burn damage over time, and the wild animal population. TickAnimals
 * times TickAnimalsTimed during Playing, Plane and Ended phases. In that loop each living animal
 * thinks every 0.25 s in ThinkAnimal, which sets Goal, Speed, Anim and Target for StepAnimal to
 * follow each tick. Animals live in both _animals and _animalById; AddAnimal and RemoveAnimal keep
 * the two in step. SetVanish and AdminStamina push changed flags to the client through SendRules.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Animals;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Server;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Every 15th tick, each admin with Esp on and a connected peer gets a snapshot of up to 1000
    /// other players and up to 2000 player structures. The shared _espW writer is reset for each
    /// recipient.
    /// </summary>
    void TickAdminEsp()
    {
        if (Tick % 15 != 0) return;
        foreach (var a in Players.Values)
        {
            if (!(a.Esp && a.Admin) || a.Peer == null) continue;
            var w = _espW;
            w.Reset();
            w.Put((byte)(int)Msg.AdminEsp);
            // Skips the recipient and anyone dead or spectating, but keeps NPCs and lobby walkers.
            // The Take cap keeps the count inside the ushort written next.
            var list = Players.Values.Where(p => p != a && p.Move.Mode != MoveMode.Dead && p.Move.Mode != MoveMode.Spectate && (p.InMatch || LobbyWalker(p) || p.Npc)).Take(1000).ToList();
            w.Put((ushort)list.Count);
            foreach (var p in list)
            {
                w.Put(p.Id);
                w.Put(p.Move.Pos.X); w.Put(p.Move.Pos.Y); w.Put(p.Move.Pos.Z);
                w.Put((short)p.Team);
                // Downed players report DownedHp instead of Health. Either value is clamped to a
                // byte, so 100.7 is sent as 100 and a negative value as 0.
                w.Put((byte)Math.Clamp((int)(p.Move.Mode == MoveMode.Downed ? p.DownedHp : p.Health), 0, 255));
                w.Put((byte)p.Move.Mode);
                // Bit flags: bot 1, NPC 2, admin 4. A bot that is also an NPC sends 3.
                w.Put((byte)((p.Bot ? 1 : 0) | (p.Npc ? 2 : 0) | (p.Admin ? 4 : 0)));
                w.Put(p.Held?.DefId ?? (ushort)0);
            }
            // World structures and buildings with no blocks are left out, so every entry below has
            // at least one block.
            var structs = Buildings.Buildings.Values.Where(b => !b.World && Buildings.BlocksOf.TryGetValue(b.Id, out var bl) && bl.Count > 0).Take(2000).ToList();
            w.Put((ushort)structs.Count);
            foreach (var b in structs)
            {
                var bl = Buildings.BlocksOf[b.Id];
                var c = Vector3.Zero; int n = 0;
                // The centre is the mean of the block entities that still exist. Blocks at (0,0,0)
                // and (2,0,4) give (1,0,2). If none are found, the building's Origin is used
                // instead.
                foreach (uint bid in bl) if (_entities.TryGetValue(bid, out var be)) { c += be.Net.Pos; n++; }
                c = n > 0 ? c / n : b.Origin;
                w.Put(c.X); w.Put(c.Y); w.Put(c.Z);
                w.Put((short)b.Team);
                w.Put((ushort)Math.Min(bl.Count, 65535));
            }
            // Snapshots larger than the peer's unreliable single-packet limit are sent reliable
            // unordered instead.
            a.Peer.Send(w, w.Length > a.Peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable) ? DeliveryMethod.ReliableUnordered : DeliveryMethod.Unreliable);
        }
    }

    /// <summary>
    /// Returns the player that a is watching, but only if that player exists and is neither dead
    /// nor spectating. A Watching of 0, or any other case, gives null.
    /// </summary>
    ServerPlayer Watched(ServerPlayer a)
    {
        ServerPlayer t = null;
        bool has = a.Watching != 0 && Players.TryGetValue(a.Watching, out t) && t.Move.Mode != MoveMode.Dead && t.Move.Mode != MoveMode.Spectate;
        return has ? t : null;
    }

    /// <summary>
    /// a[1] names the target and the optional a[2] sets the state; without a[2] the state toggles.
    /// Commands arriving over the network may only target admins.
    /// </summary>
    void AdminVanish(string[] a, Action<string> reply, bool network)
    {
        ServerPlayer p = a.Length > 1 ? Find(a[1]) : null;
        if (p == null) { reply("no such player"); return; }
        if (network && !p.Admin) { reply(p.Name + " is not an admin"); return; }
        // Only "on", "1" or "true" mean on; any other word means off.
        bool on = a.Length > 2 ? a[2] == "on" || a[2] == "1" || a[2] == "true" : !p.Vanish;
        if (on == p.Vanish) { reply("vanish " + (on ? "on" : "off") + " for " + p.Name); return; }
        // Turning vanish on is refused while riding, in a vehicle, driving, parachuting, in the
        // plane or in freefall. Turning it off is never blocked here.
        if (on && (p.Ride != null || p.Vehicle != null || p.Move.Mode is MoveMode.Driving or MoveMode.Parachute or MoveMode.InPlane or MoveMode.Freefall))
        { reply(p.Name + " must be on foot"); return; }
        SetVanish(p, on);
        reply("vanish " + (on ? "on" : "off") + " for " + p.Name);
    }

    void SetVanish(ServerPlayer p, bool on)
    {
        if (on)
        {
            // Cancels pending reload, use and swing timers. If a revive is in progress, the
            // revived player's progress and reviver are also cleared.
            p.ReloadEnd = p.UseEnd = -1;
            p.UseOther = 0;
            p.SwingAt = -1;
            if (p.ReviveTarget != 0)
            {
                if (Players.TryGetValue(p.ReviveTarget, out var t)) { t.ReviveProgress = 0; t.RevivedBy = null; }
                p.ReviveTarget = 0;
            }
            if (p.Looting != null) StopLooting(p);
            // A downed player is stood up at 100 health.
            if (p.Move.Mode == MoveMode.Downed)
            {
                p.Move.Mode = MoveMode.Walk; p.Health = 100;
                p.DownedHp = 0; p.ReviveProgress = 0; p.RevivedBy = null;
            }
            // During Playing or Plane, a dead or spectating player becomes a noclip walking ghost
            // 3 m above their current view. The old mode and InMatch are saved, and VanishGhostOf
            // stores _matchStart to tie the ghost to this match.
            if ((_phase == MatchPhase.Playing || _phase == MatchPhase.Plane) && p.Move.Mode is MoveMode.Dead or MoveMode.Spectate)
            {
                var spot = ViewPos(p) + new Vector3(0, 3, 0);
                p.VanishGhostOf = _matchStart;
                p.VanishOldMode = p.Move.Mode;
                p.VanishOldInMatch = p.InMatch;
                p.Move.Mode = MoveMode.Walk;
                p.Move.Pos = spot;
                p.Move.Vel = Vector3.Zero;
                p.Move.Noclip = true;
                p.Move.AirPeakY = spot.Y;
                p.Spectating = 0;
                p.InMatch = true;
            }
            p.Vanish = true;
        }
        else
        {
            p.Vanish = false;
            // The saved mode and InMatch are restored only for a ghost from the same match while
            // it is still Playing or Plane. Otherwise the player keeps their current mode and
            // position.
            if (p.VanishGhostOf >= 0 && p.VanishGhostOf == _matchStart
                && (_phase == MatchPhase.Playing || _phase == MatchPhase.Plane))
            {
                p.Move.Noclip = false;
                p.Move.Mode = p.VanishOldMode;
                p.InMatch = p.VanishOldInMatch;
                // Spectates the first living non-NPC other player, or 0 if there is none.
                p.Spectating = Players.Values.FirstOrDefault(o => o.Alive && !o.Npc && o != p)?.Id ?? (ushort)0;
            }
            // -1 marks "not a ghost", matching the >= 0 test above.
            p.VanishGhostOf = -1;
        }
        // Both directions refresh the roster and resend the rule flags to the player.
        RosterDirty();
        SendRules(p);
    }

    /// <summary>
    /// Simulates a vanished player's movement, except in lobby, dead, spectate, plane and driving
    /// modes. Stamina is filled before and after the step, so sprinting never drains it.
    /// </summary>
    void VanishMove(ServerPlayer p, InputCmd cmd)
    {
        if (p.Move.Mode is MoveMode.Lobby or MoveMode.Dead or MoveMode.Spectate or MoveMode.InPlane or MoveMode.Driving) return;
        p.ActiveSlot = cmd.Slot;
        FillStamina(p);
        PlayerMovement.Simulate(ref p.Move, ref cmd, Game.TickDt, World);
        FillStamina(p);
    }

    void AdminStamina(string[] a, Action<string> reply, bool network)
    {
        ServerPlayer p = a.Length > 1 ? Find(a[1]) : null;
        if (p == null) { reply("no such player"); return; }
        if (network && !p.Admin) { reply(p.Name + " is not an admin"); return; }
        // Uses the same on/off parsing as vanish, but has no already-set check and no on-foot
        // rule.
        p.InfStamina = a.Length > 2 ? a[2] == "on" || a[2] == "1" || a[2] == "true" : !p.InfStamina;
        SendRules(p);
        reply("unlimited stamina " + (p.InfStamina ? "on" : "off") + " for " + p.Name);
    }

    static void FillStamina(ServerPlayer p)
    {
        // Stamina is only topped up when a maximum exists. Winded is cleared either way.
        if (p.Move.StaminaMax > 0) p.Move.Stamina = p.Move.StaminaMax;
        p.Move.Winded = false;
        p.Move.StaminaIdle = 0.8f;
    }

    /// <summary>
    /// Does nothing without a peer. Bits: forced first person 1, vanish 2, unlimited stamina 4,
    /// manual start 8, radiation 16, and 32 when the minimap is disabled. Vanish plus radiation
    /// with the minimap on sends 18.
    /// </summary>
    void SendRules(ServerPlayer p)
    {
        if (p.Peer == null) return;
        _w.Reset();
        _w.Put((byte)(int)Msg.PlayerRules);
        _w.Put((byte)((Cfg.ForceFirstPerson ? 1 : 0) | (p.Vanish ? 2 : 0) | (p.InfStamina ? 4 : 0)
                    | (Cfg.ManualStart ? 8 : 0)
                    | (Cfg.Radiation ? 16 : 0) | (Cfg.Minimap ? 0 : 32)));
        p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
    }

    // ---------- weapons & ammo ----------

    void OnAmmoPick(ServerPlayer p, ushort ammo)
    {
        // Switches the held gun to another ammo type. Melee weapons, bows and ammo that does not
        // fit are ignored. Picking the type already loaded just starts a reload.
        if (!CanAct(p)) return;
        var g = p.Held; var wd = g?.Def; var ad = ItemDefs.Get(ammo);
        if (wd?.Weapon == null || wd.Weapon.Kind is WeaponKind.Melee or WeaponKind.Bow) return;
        if (!AmmoTypes.Fits(wd, ad)) return;
        if (AmmoTypes.Loaded(g) == ammo) { StartReload(p); return; }
        // Outside Training, the player must carry at least one round of the new type.
        if (p.Inv.Count(ammo) <= 0 && !Training) { Notice(p, "You have no " + ad.Name + "."); return; }
        // The loaded rounds go back to the inventory before AmmoDef changes. Belt.Version is
        // bumped, and ReloadEnd = -1 cancels any reload in progress so a fresh one starts.
        UnloadGun(p, g);
        g.AmmoDef = AmmoTypes.Field(wd, ammo);
        p.Inv.Belt.Version++;
        p.ReloadEnd = -1;
        StartReload(p);
    }

    /// <summary>Put the loaded rounds back into the inventory before switching type.</summary>
    void UnloadGun(ServerPlayer p, Item gun)
    {
        // An empty gun has nothing to return. Otherwise Ammo is always zeroed at the end.
        if (gun.Ammo <= 0) return;
        ushort old = AmmoTypes.Loaded(gun);
        // In Training, or with no known loaded type, the rounds are discarded. Any leftover that
        // Give cannot fit is dropped 0.9 m in front of the player and 0.5 m up.
        if (!Training && old != 0)
        {
            var bundle = new Item(old, gun.Ammo);
            int extra = p.Inv.Give(bundle);
            if (extra > 0) { bundle.Amount = extra; DropItem(bundle, p.Move.Pos + MathX.FlatForward(p.Yaw) * 0.9f + new Vector3(0, 0.5f, 0)); }
        }
        gun.Ammo = 0;
    }

    /// <summary>
    /// Incendiary rounds only ignite a living victim. Blast rounds explode at the impact point
    /// whether or not anyone was hit.
    /// </summary>
    void AmmoHit(Projectile pr, Vector3 at, ServerPlayer victim)
    {
        if (pr.Burns && victim != null && victim.Alive) SetBurning(victim, pr.Owner, pr.Weapon);
        if (pr.Blast != null) Explode(at, pr.Blast, pr.Owner, pr.Weapon);
    }

    void SetBurning(ServerPlayer v, ServerPlayer by, ushort weapon)
    {
        // Non-NPC players inside a protecting safe zone cannot be set alight.
        if (!v.Npc && ProtectingSafeZone(v.Move.Pos) != null) return;
        // A new hit resets the burn to 4 units of tick time rather than adding to it.
        v.BurnLeft = 4;
        v.BurnBy = by;
        v.BurnWeapon = weapon;
    }

    /// <summary>
    /// Deals 3 damage per unit of dt, so a full 4-unit burn totals about 12.
    /// </summary>
    void TickBurn(ServerPlayer p, float dt)
    {
        if (p.BurnLeft <= 0) return;
        p.BurnLeft -= dt;
        // Being downed or dead ends the burn at once.
        if (p.Move.Mode == MoveMode.Downed || !p.Alive) { p.BurnLeft = 0; p.BurnBy = null; return; }
        // The burner is only credited while still present in Players; otherwise the damage has no
        // attacker.
        var by = p.BurnBy != null && Players.ContainsKey(p.BurnBy.Id) ? p.BurnBy : null;
        ApplyDamage(p, 3f * dt, by, p.BurnWeapon, DamageType.Burn, false, Vector3.Zero);
        if (p.BurnLeft <= 0) p.BurnBy = null;
    }

    /// <summary>
    /// Target count per definition is round(PerKm2 * landKm2 * AnimalDensity); 0.5 * 20 * 1.5 gives
    /// 15. Attempts stop at want * 30 or at MaxAnimals.
    /// </summary>
    void SpawnAnimals(Rng rng, float landKm2)
    {
        _animals.Clear(); _animalById.Clear();
        _animalTarget = 0;
        if (!Cfg.Animals || Cfg.AnimalDensity <= 0) return;
        var counts = new List<string>();
        foreach (var d in AnimalDefs.All)
        {
            int want = (int)MathF.Round(d.PerKm2 * landKm2 * Cfg.AnimalDensity);
            int placed = 0;
            for (int tries = 0; placed < want && tries < want * 30 && _animals.Count < MaxAnimals; tries++)
            {
                Vector3? spot = HabitatSpot(rng, d);
                if (spot is not { } center) continue;
                // The pack size never exceeds the number still wanted.
                int pack = Math.Min(want - placed, rng.Range(1, d.Pack + 1));
                for (int i = 0; i < pack && _animals.Count < MaxAnimals; i++)
                {
                    // Pack members scatter up to 4 m around the centre. A member falls back to the
                    // centre if it cannot stand there, and is then snapped to the terrain height.
                    var p = center + new Vector3(rng.Range(-4f, 4f), 0, rng.Range(-4f, 4f));
                    if (!AnimalCanStand(p, d)) p = center;
                    AddAnimal(d, new Vector3(p.X, Map.Height(p.X, p.Z), p.Z), rng.Next() * MathF.PI * 2);
                    placed++;
                }
            }
            // _animalTarget is the total actually placed. The respawn timer tries to keep the
            // living count at this level.
            _animalTarget += placed;
            if (placed > 0) counts.Add($"{placed} {d.Name.ToLowerInvariant()}{(placed > 1 ? "s" : "")}");
        }
        Log.Info($"animals: {_animals.Count} ({string.Join(", ", counts)})");
    }

    /// <summary>
    /// Skips ids that are in use and the value 0. NextThink gets a random offset from _rng.Next()
    /// so animals do not all think on the same tick.
    /// </summary>
    SAnimal AddAnimal(AnimalDef d, Vector3 pos, float yaw)
    {
        while (_animalById.ContainsKey(_nextAnimalId) || _nextAnimalId == 0) _nextAnimalId++;
        var a = new SAnimal
        {
            Id = _nextAnimalId++, D = d, Pos = pos, Home = pos, Goal = pos,
            Yaw = yaw, Health = d.Health, NextThink = Time + _rng.Next(),
        };
        _animals.Add(a); _animalById[a.Id] = a;
        return a;
    }

    bool InHabitat(AnimalDef d, float x, float z)
    {
        // When splat channel 1 is above 0.45, Snow-habitat animals are accepted and all others are
        // refused.
        bool beach = Map.SplatWeight(x, z, 1) > 0.45f;
        if (d.Habitat == AnimalHabitat.Snow) return beach;
        if (beach) return false;
        // Forest animals need riverside topology or channel 5 above 0.35. Grass animals need
        // neither of these, plus channels 4 and 0 summing above 0.4.
        bool sand = (Map.TopologyAt(x, z) & (int)Topo.Riverside) != 0 || Map.SplatWeight(x, z, 5) > 0.35f;
        if ((d.Habitat & AnimalHabitat.Forest) != 0 && sand) return true;
        if ((d.Habitat & AnimalHabitat.Grass) != 0 && !sand && Map.SplatWeight(x, z, 4) + Map.SplatWeight(x, z, 0) > 0.4f) return true;
        return false;
    }

    Vector3? HabitatSpot(Rng rng, AnimalDef d, Func<Vector3, bool> ok = null)
    {
        // Tries up to 40 random land points and returns null if all fail. A point is rejected
        // within 30 m beyond a safe zone's radius, within 0.8 × radius + 10 of a monument, near a
        // house, on a structure, or if the optional ok check returns false.
        for (int i = 0; i < 40; i++)
        {
            var p = Map.RandomLand(rng);
            if (!Map.IsLand(p.X, p.Z) || !InHabitat(d, p.X, p.Z)) continue;
            if (Map.SafeZones.Any(z => Vector3.Distance(z.Pos, p) < z.Radius + 30)) continue;
            if (Map.Monuments.Any(m => Vector3.Distance(m.Pos, p) < m.Radius * 0.8f + 10f)) continue;
            if (!AnimalCanStand(p, d)) continue;
            if (NearHouse(new(p.X, p.Z), 6)) continue;
            if (StructureAt(p, d.Radius + 1)) continue;
            if (ok?.Invoke(p) == false) continue;
            return p;
        }
        return null;
    }

    /// <summary>
    /// Requires land with no water level (float.MinValue means none) and no prefab overlap at
    /// terrain height.
    /// </summary>
    bool AnimalCanStand(Vector3 p, AnimalDef d)
        => Map.IsLand(p.X, p.Z) && Map.WaterLevel(p.X, p.Z) == float.MinValue
           && !InPrefab(new Vector3(p.X, Map.Height(p.X, p.Z), p.Z), d.Radius);

    void TickAnimals()
    {
        if (_animals.Count == 0 || _phase is not (MatchPhase.Playing or MatchPhase.Plane or MatchPhase.Ended)) return;
        long t0 = Stopwatch.GetTimestamp();
        TickAnimalsTimed();
        // Accumulates elapsed ticks and call counts so an average cost per call can be derived.
        _animalCost += Stopwatch.GetTimestamp() - t0; _animalCostTicks++;
    }

    void TickAnimalsTimed()
    {
        float dt = Game.TickDt;
        // Iterates backwards so RemoveAt does not skip the next animal.
        for (int i = _animals.Count - 1; i >= 0; i--)
        {
            var a = _animals[i];
            if (a.Dead)
            {
                // Corpses are removed after 300 s, or once their harvest is empty.
                if (Time - a.DiedAt > 300
                    || a.Left != null && AnimalHarvest.Empty(a.Left)) { RemoveAnimal(i); continue; }
                // The history ring buffer is written every tick for dead, sleeping and active
                // animals alike, so it has no gaps.
                a.Hist[Tick % a.Hist.Length] = (Tick, a.Pos, a.Yaw);
                continue;
            }
            // Thinking runs every 0.25 s; only awake animals are stepped.
            if (Time >= a.NextThink) { a.NextThink = Time + 0.25; ThinkAnimal(a); }
            if (!a.Awake) { a.Hist[Tick % a.Hist.Length] = (Tick, a.Pos, a.Yaw); continue; }
            StepAnimal(a, dt);
            a.Hist[Tick % a.Hist.Length] = (Tick, a.Pos, a.Yaw);
        }
        // Every 20 s, at most one animal of a random definition respawns if the living count is
        // below target. Its spot must be at least 150 m from every living player.
        if (Time > _nextAnimalRespawn && Cfg.Animals)
        {
            _nextAnimalRespawn = Time + 20;
            if (_animals.Count(x => !x.Dead) < _animalTarget && _animals.Count < MaxAnimals)
            {
                var d = AnimalDefs.All[_rng.Range(0, AnimalDefs.All.Length)];
                var spot = HabitatSpot(_rng, d, p => !Players.Values.Any(o => o.Alive && Vector3.Distance(o.Move.Pos, p) < 150));
                if (spot is { } sp)
                    AddAnimal(d, sp, _rng.Next() * MathF.PI * 2);
            }
        }
    }

    /// <summary>
    /// Removes the animal from both collections so the list and the id lookup stay consistent.
    /// </summary>
    void RemoveAnimal(int i)
    {
        var a = _animals[i];
        _animals.RemoveAt(i);
        _animalById.Remove(a.Id);
    }

    /// <summary>
    /// Only living in-match players who are walking, swimming, downed or driving, and not inside a
    /// protecting safe zone, can be targeted.
    /// </summary>
    bool AnimalCanTarget(ServerPlayer o)
        => o.Alive && o.InMatch && o.Move.Mode is (MoveMode.Walk or MoveMode.Swim or MoveMode.Downed or MoveMode.Driving)
           && ProtectingSafeZone(o.Move.Pos) == null;

    void ThinkAnimal(SAnimal a)
    {
        var d = a.D;
        // farD is measured over all living in-match players, but near only over targetable ones.
        // Distances stay squared until the Sqrt below.
        ServerPlayer near = null; float nearD = float.MaxValue, farD = float.MaxValue;
        foreach (var p in Players.Values)
        {
            if (!p.Alive || !p.InMatch) continue;
            float dd = Vector3.DistanceSquared(p.Move.Pos, a.Pos);
            if (dd < farD) farD = dd;
            if (dd < nearD && AnimalCanTarget(p)) { nearD = dd; near = p; }
        }
        nearD = MathF.Sqrt(nearD);
        // The animal stays awake if any living in-match player is within 320 m. A sleeping animal
        // idles and drops its target and cached solids.
        a.Awake = farD < 320f * 320f;
        if (!a.Awake) { a.Anim = AnimalAnim.Idle; a.Speed = 0; a.Target = null; a.Solids.Clear(); return; }
        RefreshAnimalSolids(a);
        // Non-timid animals count as hurt below the FleeBelow fraction of full health; 100 health
        // with 0.3 flees below 30.
        bool hurt = a.Health < d.Health * d.FleeBelow && d.Temper != AnimalTemper.Timid;

        // A call is scheduled every 12–40 s but only broadcast when a targetable player is within
        // 80 m.
        if (Time > a.NextCall)
        {
            a.NextCall = Time + _rng.Range(12f, 40f);
            if (nearD < 80) EventAll(new GameEvent { Kind = EvKind.AnimalCall, A = a.Id, Def = (ushort)d.Type, Pos = a.Pos }, a.Pos, 80);
        }
        if (Time < a.FleeUntil)
        {
            // The flee goal is 20 m away from FleeFrom horizontally. If the animal stands on that
            // point, it runs along its facing instead.
            var away = a.Pos - a.FleeFrom; away.Y = 0;
            if (away.LengthSquared() < 0.01f) away = MathX.FlatForward(a.Yaw);
            a.Goal = a.Pos + Vector3.Normalize(away) * 20;
            a.Speed = d.RunSpeed; a.Target = null; a.Anim = AnimalAnim.Run;
            return;
        }

        var t = a.Target;
        // The target is dropped when it is untargetable or beyond 2.5 × Sense. Non-hunters also
        // drop it when anger expires; hunters ignore anger.
        if (t != null && (!AnimalCanTarget(t) || Vector3.Distance(t.Move.Pos, a.Pos) > d.Sense * 2.5f
                          || (Time > a.AngryUntil && d.Temper != AnimalTemper.Hunter)))
            t = a.Target = null;
        if (t == null && near != null)
        {
            // A healthy hunter attacks within Sense. Inside 40% of Sense it needs no line of
            // sight.
            if (d.Temper == AnimalTemper.Hunter && nearD < d.Sense && !hurt
                && (nearD < d.Sense * 0.4f
                    || World.LineOfSight(a.Pos + new Vector3(0, d.Height, 0), near.Move.Pos + new Vector3(0, 1.2f, 0))))
            {
                t = a.Target = near; a.AngryUntil = Time + 20;
                EventAll(new GameEvent { Kind = EvKind.AnimalCall, A = a.Id, Def = (ushort)d.Type, Pos = a.Pos, Flags = 1 }, a.Pos, 80);
            }
            else if (d.Temper == AnimalTemper.Timid && nearD < d.Sense * (near.LastInput.Has(Buttons.Sprint) ? 1f : 0.6f) && !near.Move.Crouched)
            { a.FleeFrom = near.Move.Pos; a.FleeUntil = Time + _rng.Range(5f, 9f); a.Anim = AnimalAnim.Run; a.Speed = d.RunSpeed; return; }
            else if (d.Temper == AnimalTemper.Defensive && nearD < 3.5f && _rng.Chance(0.2f))
            { t = a.Target = near; a.AngryUntil = Time + 8; }
        }

        if (t != null)
        {
            // A hurt animal with a target runs away from it for 10 s.
            if (hurt) { a.FleeFrom = t.Move.Pos; a.FleeUntil = Time + 10; a.Target = null; return; }
            a.Goal = t.Move.Pos;
            a.Speed = d.RunSpeed;
            a.Anim = Time < a.AttackUntil ? AnimalAnim.Attack : AnimalAnim.Run;
            return;
        }
        // Wander.
        if (Time > a.GoalUntil || MathX.Dist2D(a.Pos, a.Goal) < 1.5f)
        {
            // Half the time a moving animal pauses for 3–10 s.
            if (a.Speed > 0 && _rng.Chance(0.5f))
            { a.Speed = 0; a.Anim = AnimalAnim.Idle; a.GoalUntil = Time + _rng.Range(3, 10f); a.Goal = a.Pos; }
            else
            {
                // Picks a goal 8–35 m from Home in up to 6 tries. Points outside the habitat are
                // still accepted 20% of the time. If every try fails, the old goal remains but the
                // animal still walks.
                for (int k = 0; k < 6; k++)
                {
                    float an = _rng.Next() * MathF.PI * 2, r = _rng.Range(8f, 35f);
                    var g = a.Home + new Vector3(MathF.Cos(an) * r, 0, MathF.Sin(an) * r);
                    if (!Map.IsLand(g.X, g.Z)) continue;
                    if (!InHabitat(d, g.X, g.Z) && _rng.Chance(0.8f)) continue;
                    if (StructureAt(g, d.Radius + 0.5f)) continue;
                    a.Goal = g; break;
                }
                a.GoalUntil = Time + _rng.Range(10f, 25);
                a.Speed = d.WalkSpeed; a.Anim = AnimalAnim.Walk;
            }
        }
    }
}

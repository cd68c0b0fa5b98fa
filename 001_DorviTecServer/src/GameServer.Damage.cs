/*
 * Resolves damage and death for players and structures, and builds the per-player network
 * snapshots. Explode sends a blast to players, animals, vehicles, the patrol helicopter and
 * structures. Player hits go through ApplyDamage, which either knocks the victim down or hands off
 * to Kill; Kill builds the lootable body, posts the killfeed event and picks whom the dead player
 * spectates. SendSnapshot runs per recipient and reuses the shared _snap, _snapPlayers,
 * _snapObjects and _w buffers on every call. It first calls SendInventoryIfChanged, which uses the
 * same writer _w, before it builds the unreliable state packets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// A blast applies its effects in a fixed order: players, terrain dig, animals, Bradley, patrol
    /// helicopter, then structures. Flags is copied into the broadcast explosion event.
    /// </summary>
    void Explode(Vector3 pos, ExplosiveDef ex, ServerPlayer? owner, ushort weapon, byte flags = 0)
    {
        EventAll(new GameEvent { Kind = EvKind.Explosion, Pos = pos, Value = ex.Radius, Def = weapon, Flags = flags }, pos, 1200f);
        // Loops over a copied list, so Players is not being enumerated while ApplyDamage and Kill
        // run for each victim.
        foreach (var st in Players.Values.ToList())
        {
            if (!st.Alive || st.Move.Mode == MoveMode.InPlane) continue;
            // Distance and line of sight are measured to a point one unit above the player's feet,
            // from a point 0.3 above the blast.
            var tc = st.Move.Pos + new Vector3(0, 1, 0);
            float d = Vector3.Distance(tc, pos);
            if (d > ex.Radius || !World.LineOfSight(pos + new Vector3(0, .3f, 0), tc)) continue;
            // The owner's teammates are spared unless friendly fire is on or the mode is Solo. The
            // owner is never skipped here, so they can hurt themselves.
            if (owner != null && !Cfg.FriendlyFire && st.Team == owner.Team && st != owner && _mode != GameMode.Solo) continue;
            float fall = DamageModel.RadiusFalloff(d, ex.MinRadius, ex.Radius);
            // Legacy example: PlayerDamage 100, Radius 10 and d 5 give 100 × (1 − 0.375) = 62.5
            // before armour. At d 10 the result is 25.
            float dmg = ex.DamageTypes != null
                // per-type: through per-type armour
                ? DamageModel.Player(ex.PlayerDamageTypes ?? ex.DamageTypes, null, null, st.Inv, fall)
                : ex.PlayerDamage * (1f - d / ex.Radius * .75f) * (1f - st.Inv.Protection(HitArea.Stomach, false, explosion: true));   // linear falloff to a quarter at the edge; armour via the stomach
            ApplyDamage(st, dmg, owner, weapon, DamageType.Explosion, false, Vector3.Normalize(tc - pos));
            // burning ammo ignites the target
            if (weapon != 0 && st.Alive && AmmoTypes.Burns(ItemDefs.Get(weapon))) SetBurning(st, owner, weapon);
        }
        // flags 2 skips the terrain dig
        if (flags != 2) DigBlast(pos, ex.Radius);
        // Animals take the sum of the per-type damage array, or the flat PlayerDamage when neither
        // array is set.
        float animalAtk = (ex.PlayerDamageTypes ?? ex.DamageTypes) is { } animalTypes ? animalTypes.Sum() : ex.PlayerDamage;
        ExplodeAnimals(pos, animalAtk, ex.Radius, owner);
        ExplodeBradley(pos, ex, owner);
        ExplodePatrolHeli(pos, ex, owner);
        // _inExplosion is true only while structures take damage. The finally block clears it even
        // if that damage throws.
        _inExplosion = true;
        try { ExplodeStructures(pos, ex, owner); } finally { _inExplosion = false; }
    }

    /// <summary>
    /// Structures are gathered within Radius + 3 because the distance check uses the nearest point
    /// of each collision box, which can be closer than the entity's centre.
    /// </summary>
    void ExplodeStructures(Vector3 pos, ExplosiveDef ex, ServerPlayer? owner)
    {
        // Snapshot first: damage can cull children from the same entity's recursion.
        var hits = new List<SEntity>();
        foreach (var o in EntitiesNear(pos, ex.Radius + 3)) if (o.Kind is EntKind.Building or EntKind.Deployable or EntKind.Block) hits.Add(o);
        foreach (var e in hits)
        {
            // Skips entities that an earlier hit in this same loop already removed, and any entity
            // flagged as world-placed.
            if (!_entities.ContainsKey(e.Id) || e.Net.World) continue;   // world-placed entities are indestructible
            float dist = MathF.Max(0, ClosestDistance(e, pos));
            if (ex.DamageTypes != null)
            {
                // per-type through protection, radial falloff over the box-clamped distance.
                if (dist > ex.Radius) continue;
                float fall = DamageModel.RadiusFalloff(dist, ex.MinRadius, ex.Radius);
                // Each per-type value is scaled by the radial falloff first, and then reduced by
                // the entity's protection.
                float pen = StructureDamage(e, ex.DamageTypes.Select(v => v * fall).ToArray(), 0);
                DamageEntity(e, pen, owner, pos);
            }
            else
            {
                // The legacy path reaches only 60% of the radius. Falloff runs from 1 at the
                // centre to 0.5 at that edge; for example, Radius 10 and dist 3 give 1 − 3/6 × 0.5
                // = 0.75.
                if (dist > ex.Radius * .6f) continue;
                float falloff = 1 - dist / (ex.Radius * .6f) * .5f;
                // Only buildings get the grade multiplier. Deployables and blocks take
                // BuildingDamage unchanged.
                float dmg = (e.Kind == EntKind.Building ? ex.BuildingDamage * DamageModel.ExplosionGradeMul((int)e.Net.Grade) : ex.BuildingDamage) * falloff;
                DamageEntity(e, dmg, owner, pos);
            }
        }
    }

    // Melee on structures: a deployable's MeleeMul scales the raw damage, otherwise per-type through protection.
    float MeleeStructureDamage(SEntity e, WeaponDef w)
    {
        // m is zero when the entity isn't a deployable or its def or deploy data is missing, so
        // those cases fall through to protection.
        float m = e.Kind == EntKind.Deployable ? ItemDefs.Get(e.Net.Def)?.Deploy?.MeleeMul ?? 0 : 0;
        // With a multiplier, the weapon's total raw damage is scaled directly and protection is
        // ignored.
        if (m > 0) return (w.DamageTypes != null ? RDmg.Total(w.DamageTypes) : w.Damage) * m;
        // A weapon without per-type damage deals 30% of its flat Damage to structures.
        return StructureDamage(e, w.DamageTypes, w.Damage * 0.3f);
    }
    float StructureDamage(SEntity e, float[]? types, float legacy)
    {
        // Without a per-type array, the caller's legacy value is returned as is.
        if (types == null) return legacy;
        // Buildings are protected by their grade; other kinds use the deployable's Prot, which may
        // be null.
        var protection = e.Kind == EntKind.Building
            ? BuildRules.GradeProtection(e.Net.Grade)
            : ItemDefs.Get(e.Net.Def)?.Deploy?.Prot;
        return DamageModel.Protected(types, protection, 1);
    }
    /// <summary>
    /// For each collision box, the point is moved into the box's local space and clamped to the
    /// half extents. The gap to that clamped point is zero inside the box. Example: Half.X 1 and
    /// local (3,0,0) clamp to (1,0,0), giving 2. The result is the smallest of these and the centre
    /// distance.
    /// </summary>
    float ClosestDistance(SEntity e, Vector3 p)
    {
        float best = Vector3.Distance(e.Net.Pos, p);
        foreach (var b in World.EntityBoxes(e.Id))
        {
            var ls = b.ToLocal(p);
            var c = new Vector3(MathX.Clamp(ls.X, -b.Half.X, b.Half.X),
                                MathX.Clamp(ls.Y, -b.Half.Y, b.Half.Y),
                                MathX.Clamp(ls.Z, -b.Half.Z, b.Half.Z));
            best = MathF.Min(best, Vector3.Distance(ls, c));
        }
        return best;
    }
    // Edged melee (knife/sword/axe/spear/machete/...).
    static bool IsBlade(ushort weapon)
    {
        // Matching is by substring of the short name, so any name containing one of these words
        // counts. A missing def gives an empty string and false.
        string sn = ItemDefs.Get(weapon)?.Short ?? "";
        return sn.Contains("knife") || sn.Contains("machete") || sn.Contains("sword") || sn.Contains("axe") || sn.Contains("spear") || sn.Contains("cleaver") || sn.Contains("mace") || sn.Contains("salvaged");
    }

    /// <summary>
    /// The guards run in order. Suicide gets past god mode, training and the ended phase, but not
    /// the later checks.
    /// </summary>
    public void ApplyDamage(ServerPlayer v, float dmg, ServerPlayer? attacker, ushort weapon, DamageType type, bool headshot, Vector3 dir)
    {
        if (v.God && type != DamageType.Suicide) return;
        if (Training && !v.Npc && type != DamageType.Suicide) return;                                  // training: you're invulnerable
        if (_phase == MatchPhase.Ended && type != DamageType.Suicide) return;                            // arena frozen between rounds
        // No damage between fighters while either stands in a safe zone (an NPC attacker's own position doesn't count).
        if (attacker != null && attacker != v
            && (ProtectingSafeZone(v.Move.Pos) != null || (!attacker.Npc && ProtectingSafeZone(attacker.Move.Pos) != null))) return;
        if (!v.Alive || dmg <= 0 || v.Move.Mode == MoveMode.InPlane) return;
        // The hook runs after all guards, so it never sees blocked hits. Its result replaces dmg
        // for everything below.
        dmg = HookDamage(v, attacker, dmg, weapon, type, headshot);   // hooks may scale the hit
        if (dmg <= 0) return;                                                                           // a hook negated the hit

        if (attacker != null && attacker != v)
        {
            v.LastAttacker = attacker.Id; v.LastAttackWeapon = weapon; v.LastAttackTime = Time;
            // DamageFrom adds up raw damage per attacker, even against teammates. Kill reads it
            // for assists.
            v.DamageFrom[attacker.Id] = v.DamageFrom.GetValueOrDefault(attacker.Id) + dmg;
            // Damage dealt credits the attacker for enemy hits only; raw `dmg` still feeds DamageFrom/assists above.
            if (attacker.Team != v.Team || _mode == GameMode.Solo)
            {
                // Credit is capped at what the victim had left. Example: Health 30 and dmg 50
                // credit 30.
                float effective = MathF.Min(dmg, v.Move.Mode == MoveMode.Downed ? v.DownedHp : v.Health);
                attacker.DamageDealt += effective; NoteDamage(attacker, effective);
            }
            if (type is not DamageType.Zone and not DamageType.Bleed and not DamageType.Burn and not DamageType.Radiation)
                // Zone/Bleed/Burn/Radiation are damage over time: no hit marker.
                Event(attacker, new GameEvent { Kind = EvKind.Hit, A = attacker.Id, B = v.Id, Value = dmg,
                    Flags = (byte)((headshot ? 1 : 0) | (v.Move.Mode == MoveMode.Downed ? 2 : 0)) });
        }
        v.LastDamageTime = Time;
        // Direct damage feeds the red blood-screen overlay; damage over time doesn't.
        if (type is not DamageType.Zone and not DamageType.Bleed and not DamageType.Burn and not DamageType.Radiation)
            Event(v, new GameEvent { Kind = EvKind.Hurt, A = attacker?.Id ?? 0, Value = dmg, Dir = dir, Flags = (byte)type });

        // Example: dmg 20 adds 0.25 + 0.4 = 0.65 to BleedRate, capped at 3. Hits below 2 and hits
        // on downed players don't start bleeding.
        if (type is DamageType.Bullet or DamageType.Arrow || (type == DamageType.Melee && IsBlade(weapon)))   // a blade makes a gash, not a bruise
            if (dmg >= 2 && v.Alive && v.Move.Mode != MoveMode.Downed) { v.Bleeding = true; v.BleedRate = MathF.Min(3f, v.BleedRate + 0.25f + dmg * 0.02f); }

        // A downed player's Health is no longer used; DownedHp absorbs the hit. Without an
        // attacker, the kill goes to the player who downed them.
        if (v.Move.Mode == MoveMode.Downed) // a hit on a downed player eats into the downed pool
        {
            v.DownedHp -= dmg;
            if (v.DownedHp <= 0) Kill(v, attacker ?? Players.GetValueOrDefault(v.Knocker), weapon, type, headshot, null);
            return;
        }
        v.Health -= dmg;
        if (v.Health > 0) return;
        v.Health = 0;
        // Knockdown instead of death needs a human victim, a non-suicide hit and fewer than three
        // earlier knockdowns. The mode must also be Solo or a downed-enabled mode with another
        // standing teammate.
        if (!v.Npc && type != DamageType.Suicide && v.KnockCount < 3 &&
            (_mode == GameMode.Solo || (Modes.HasDowned(_mode) && Players.Values.Any(o => o != v && o.Team == v.Team && o.Alive && o.Move.Mode != MoveMode.Downed))))
        {
            v.Move.Mode = MoveMode.Downed; v.Move.Crouched = false;
            // Each knockdown starts a fresh 100-point downed pool and counts toward the limit of
            // three.
            v.DownedHp = 100f; v.KnockCount++;
            v.Knocker = attacker?.Id ?? v.LastAttacker;
            // Bleeding, pending heals, reload and use timers, and any revive in progress are reset
            // on going down.
            v.Bleeding = false; v.HealPending = 0; v.ReloadEnd = v.UseEnd = -1; v.ReviveProgress = 0; v.RevivedBy = null;
            if (v.Looting != null) StopLooting(v);
            EventAll(new GameEvent { Kind = EvKind.PlayerKnockedOut, A = attacker?.Id ?? 0, B = v.Id, Def = weapon, Flags = (byte)(headshot ? 1 : 0) });   // killfeed "downed"
            HookDowned(v, attacker);
            Log.Game($"{v.Name} downed by {attacker?.Name ?? type.ToString()}");
            // If no teammate is still standing, every downed squad member is killed with the
            // reason "team wiped".
            if (_mode != GameMode.Solo && !Players.Values.Any(o => o.Team == v.Team && o.Alive && o.Move.Mode != MoveMode.Downed))
                foreach (var k in Players.Values.Where(o => o.Team == v.Team && o.Move.Mode == MoveMode.Downed).ToList())  // whole squad down: the downed die
                    Kill(k, Players.GetValueOrDefault(k.Knocker), k.LastAttackWeapon, type, false, "team wiped");
            RosterDirty();
        }
        else Kill(v, attacker, weapon, type, headshot, null);
    }

    void Revive(ServerPlayer t, ServerPlayer by)
    {
        // A revived player comes back walking with 15 health. The reviver's target is cleared.
        t.Move.Mode = MoveMode.Walk; t.Health = 15; t.ReviveProgress = 0; t.RevivedBy = null; by.ReviveTarget = 0;   // revived up
        EventAll(new GameEvent { Kind = EvKind.PlayerRevived, A = by.Id, B = t.Id });
        Log.Game($"{by.Name} revived {t.Name}");
    }

    public void Kill(ServerPlayer v, ServerPlayer? killer, ushort weapon, DamageType type, bool headshot, string? how)
    {
        if (!v.Alive) return;
        // An unattributed death within 30 Time of the last hit credits that attacker and weapon,
        // which covers bleed-outs.
        if (killer == null && v.LastAttacker != 0 && Time - v.LastAttackTime < 30) { killer = Players.GetValueOrDefault(v.LastAttacker); weapon = v.LastAttackWeapon; }   // finish off a bleed-out
        // A self-kill is recorded as having no killer.
        if (killer == v) killer = null;
        v.Move.Mode = MoveMode.Dead; v.Health = 0; v.DeathTime = Time; v.Bleeding = false;
        v.ReviveProgress = 0;    // death ends this downed stint
        if (v.Looting != null) StopLooting(v);
        // Credit for a kill needs an enemy killer, or any killer in Solo mode.
        bool byPlayer = killer != null && (killer.Team != v.Team || _mode == GameMode.Solo);
        NoteKill(v, killer, byPlayer, type, headshot);
        // per-tier bot stats
        if (v.BotTier >= 0) System.Threading.Interlocked.Increment(ref Bots.BotBrain.TierDeaths[v.BotTier]);
        if (byPlayer && killer!.BotTier >= 0) System.Threading.Interlocked.Increment(ref Bots.BotBrain.TierKills[killer.BotTier]);
        if (byPlayer)
        {
            killer!.Kills++;
            // Zone advances one step per enemy human kill (NPC kills don't count).
            if (!v.Npc && !killer.Npc) _zone?.OnEnemyKill();
            // An assist needs at least 25 raw damage from someone on another team who isn't the
            // killer.
            foreach (var (ph, dmg) in v.DamageFrom)                                                     // assists = ≥ 25 dmg, not the killer
                if (ph != killer!.Id && dmg >= 25 && Players.TryGetValue(ph, out var h) && h.Team != v.Team) h.Assists++;
        }
        NoteDeathWear(v);   // clothing wear on death
        // drop inventory as a lootable body.
        var drop = v.Inv.AllItems().Select(i => i).ToList();
        // nested container contents aren't carried into the body
        foreach (var c in drop.Where(i => i.Contents != null)) c.Contents = null;
        // A human who dies gets item 700 added to the drop, with durability set to their player
        // id. This happens only if that def exists.
        if (!v.Npc && ItemDefs.Get(700) != null) drop.Add(new Item(700, 1, (int)v.Id));   // a Corpse Key to unlock your own body (durability = playerId links the key to that body)
        if (IsTrainDummy(v)) v.Inv.Clear();                                              // training dummies leave no body — target-practice, not a loot source
        else if (drop.Count > 0)
        {
            // Capacity is the drop count plus 2. Anything past the container's Size is dropped
            // loose half a unit above the death spot.
            var body = CreateContainer(LootKind.Corpse, BodyPos(v.Move.Pos), v.Yaw, v.Name + "'s body", drop.Count + 2, null);
            int k = 0; foreach (var it in drop) { if (k < body.Items.Size) body.Items[k++] = it; else DropItem(it, v.Move.Pos + new Vector3(0, .5f, 0)); }
            v.Inv.Clear(); v.BodyId = body.Id;
        }
        // The cause text is chosen in this order: the explicit reason, then _animalKiller, then a
        // name for the damage type. Burn is named only when there is no killer, and otherwise the
        // text is empty.
        string nph = how ?? _animalKiller ?? (type == DamageType.Zone ? "the zone" : type == DamageType.Fall ? "falling" : type == DamageType.Bleed ? "bleeding" : type == DamageType.Drown ? "drowning" : type == DamageType.Radiation ? "radiation" : type == DamageType.Burn && killer == null ? "burning" : "");
        EventAll(new GameEvent { Kind = EvKind.PlayerKilled, A = killer?.Id ?? 0, B = v.Id, Def = weapon,
            Flags = (byte)((headshot ? 1 : 0) | (byPlayer ? 0 : 2)), Text = nph });
        ReplayKill(v, killer, weapon, headshot, nph);
        DemoKilled(v, killer, weapon, headshot, nph);
        Log.Game($"{v.Name} killed by {(killer != null ? killer.Name : nph)}{(weapon != 0 ? " (" + ItemDefs.Get(weapon)?.Name + ")" : "")}{(headshot ? " [headshot]" : "")} - {Players.Values.Count(p => p.Alive && !p.Npc)} alive");
        // auto-follow
        v.Spectating = (killer != null && !killer.Npc ? killer
            : Players.Values.FirstOrDefault(o => o.Alive && !o.Npc && o.Team == v.Team) ?? Players.Values.FirstOrDefault(o => o.Alive && !o.Npc && o != v))?.Id ?? 0;
        // Once no teammate is standing, the downed ones die as bleed deaths credited to whoever
        // downed them.
        if (_mode != GameMode.Solo && !Players.Values.Any(o => o.Team == v.Team && o.Alive && o.Move.Mode != MoveMode.Downed))
            foreach (var k in Players.Values.Where(o => o.Team == v.Team && o.Move.Mode == MoveMode.Downed).ToList())   // whole squad down: the downed bleed out
                Kill(k, Players.GetValueOrDefault(k.Knocker), k.LastAttackWeapon, DamageType.Bleed, false, "team wiped");
        HookDeath(v, killer, weapon, headshot);
        OnPlayerEliminated(v);   // last of the squad eliminated → team wipe / result
    }

    // PlayerSnap: per-recipient, distance-LOD'd, then priority-sorted so the packet-fill drops far entities first.
    void SendSnapshot(ServerPlayer to)
    {
        SendInventoryIfChanged(to);
        // The snapshot object and both lists are shared fields, cleared and refilled for each
        // recipient.
        var snap = _snap; _snapPlayers.Clear(); _snapObjects.Clear();
        snap.Tick = Tick; snap.LastSeq = to.LastSeq; snap.Self = to.Move;
        // A downed player sees their downed pool as health.
        snap.Health = to.Move.Mode == MoveMode.Downed ? to.DownedHp : to.Health;
        snap.HealPending = to.HealPending;
        snap.Calories = to.Calories; snap.Hydration = to.Hydration; snap.Oxygen = to.Oxygen;
        // Crafting queue head + total queued.
        if (to.Crafts.Count > 0) { var job = to.Crafts[0]; snap.CraftDef = job.Def; snap.CraftLeft = MathF.Max(0, job.Left); snap.CraftTotal = job.Total;
            // The queued count is the sum across all jobs, capped at 255 to fit a byte.
            snap.CraftQueued = (byte)Math.Min(255, to.Crafts.Sum(c => c.Count)); }
        else { snap.CraftDef = 0; snap.CraftLeft = 0; snap.CraftTotal = 0; snap.CraftQueued = 0; }
        var watched = Watched(to);
        var mine = SpecTarget(to);
        // While spectating a live player, the vitals shown are the watched player's.
        if (mine != null) { snap.Health = mine.Move.Mode == MoveMode.Downed ? mine.DownedHp : mine.Health; snap.HealPending = mine.HealPending; snap.Calories = mine.Calories; snap.Hydration = mine.Hydration; snap.Oxygen = mine.Oxygen; }
        snap.SelfFlags = Flags(to) | (watched != null ? PFlags.Watching : PFlags.None);
        // A reviver sees their target's progress, and a downed player sees their own.
        snap.ReviveProgress = to.ReviveTarget != 0 && Players.TryGetValue(to.ReviveTarget, out var rt) ? rt.ReviveProgress : to.ReviveProgress;
        snap.Spectating = watched?.Id ?? to.Spectating; snap.ActiveSlot = (byte)to.ActiveSlot;
        snap.Holster = HolsterByte(to);
        // Timers are sent as time remaining against the player's SimTime, and 0 when inactive.
        snap.ReloadLeft = to.ReloadEnd > 0 ? (float)(to.ReloadEnd - to.SimTime) : 0;
        snap.UseLeft = to.UseEnd > 0 ? (float)(to.UseEnd - to.SimTime) : 0;
        var wk = SpecTarget(to);
        // When spectating, slot, holster and timers come from the watched player, clamped to be
        // non-negative.
        if (wk != null)
        {
            snap.ActiveSlot = (byte)wk.ActiveSlot;
            snap.Holster = HolsterByte(wk);
            snap.ReloadLeft = wk.ReloadEnd > 0 ? MathF.Max(0, (float)(wk.ReloadEnd - wk.SimTime)) : 0;
            snap.UseLeft = wk.UseEnd > 0 ? MathF.Max(0, (float)(wk.UseEnd - wk.SimTime)) : 0;
        }

        // View spot for the cull.
        var eye = ViewPos(to);
        foreach (var o in Players.Values)
        {
            if (o == to || o.Vanish || (!o.InMatch && !LobbyWalker(o)) || HiddenDead(o) || o.Move.Mode is MoveMode.Spectate or MoveMode.Lobby) continue;  // spectators/queued aren't physical players; NPC corpses keep Mode=Dead (ragdoll), so they pass this gate and get drawn.
            bool teammate = o.Team == to.Team && to.InMatch;
            bool chased = o.Id == (watched?.Id ?? to.Spectating);
            if (o.Move.Mode == MoveMode.InPlane && !teammate && !chased) continue;   // enemy drones stay hidden
            float dist = Vector3.Distance(o.Move.Pos, eye);
            bool walker = LobbyWalker(o);                                            // walking the lobby
            bool sameReq = walker && o.RequestedTeam >= 0 && o.RequestedTeam == to.RequestedTeam;  // same lobby team → full rate
            // div sets the send rate. Teammates, the chased player and same-team lobby walkers go
            // every tick. Beyond 1500 nothing is sent. Example: an enemy 400 away gets 3, so it
            // goes on ticks where (Tick + Id) % 3 == 0.
            int div = teammate || chased || sameReq ? 1 : dist >= 1500f ? 0 : walker ? (dist < 25f ? 2 : 3) : dist < 150f ? 1 : dist < 600f ? 3 : 6;
            if (div == 0) continue;                              // dropped entirely beyond 1500 m
            bool alwaysOn = teammate || chased || walker || dist < 300f;  // full flags + held item
            // With EspCull on, enemies that fail the visibility test are left out, unless either
            // side is a lobby walker.
            if (Cfg.EspCull && !teammate && !chased && !walker && !LobbyWalker(to) && !CullVisible(to, o, eye, dist)) continue;  // hidden enemies aren't sent
            if ((Tick + o.Id) % div != 0) continue;              // half-rate entries snap to their own phase
            _snapPlayers.Add(new PlayerSnap
            {
                Id = o.Id, Pos = o.Move.Pos, Yaw = o.Yaw, Pitch = o.Pitch, Mode = o.Move.Mode,
                Flags = alwaysOn ? Flags(o) : Flags(o) & (PFlags.Crouched | PFlags.Aiming | PFlags.Grounded | PFlags.Reviving | PFlags.LeanLeft | PFlags.LeanRight | PFlags.Prone),
                Held = alwaysOn ? o.Held?.DefId ?? 0 : (ushort)0,
                LookYaw = o.LastInput.LookYaw, LookPitch = o.LastInput.LookPitch, Lights = LightsOf(o),
                Mods = dist < 300 ? o.Held?.Mods : null,
                Hp = (byte)Math.Clamp(teammate || (chased && (to.InMatch || watched != null)) ? (o.Move.Mode == MoveMode.Downed ? o.DownedHp : o.Health) : 0, 0, 255),
            });
        }
        // Objects within their draw range: vehicles ride as vehicle snaps, kind 5 has its own, the rest as plain ObjSnap.
        foreach (var o in _objects)
        {
            var veh = o.Vehicle;
            // trains draw farthest, kind-5 def-1 objects next.
            float range = veh != null && veh.Def.Type == VehicleType.Workcart ? 1800f : o.Kind == 5 && o.Def == 1 ? 1200f : 600f;
            if (Vector3.DistanceSquared(o.Pos, eye) >= range * range) continue;
            // A vehicle with no one aboard that hasn't moved for more than 15 ticks is sent on one
            // tick in ten, phased by its id.
            if (veh != null && veh.Driver == null && !veh.AnyPassenger && Tick - veh.MovedTick > 15 && (Tick + o.Id) % 10 != 0) continue;   // parked: refresh every 10th tick
            // A dud object is sent with kind 7.
            _snapObjects.Add(veh != null ? VehicleSnap(veh) : o.Kind == 5 ? TurretSnap(o) : new ObjSnap { Id = o.Id, Def = o.Def, Kind = o.Dud ? (byte)7 : o.Kind, Pos = o.Pos });
        }
        // Fill order = priority.
        _snapPlayers.Sort((a, b) => Prio(b) - Prio(a));
        _snapObjects.Sort((a, b) => ObjPrio(b) - ObjPrio(a));
        // Each packet is capped at the peer's largest single unreliable packet size.
        int maxSnap = to.Peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable);
        int p = 0, ob = 0;
        // FillPacket advances p and ob through the lists, and packets are sent until both lists
        // are used up. The do-while always sends at least one packet, even with nothing in view.
        do
        {
            snap.FillPacket(_snapPlayers, ref p, _snapObjects, ref ob, maxSnap);
            _w.Reset(); snap.Write(_w); to.Peer.Send(_w, DeliveryMethod.Unreliable);
        } while (p < _snapPlayers.Count || ob < _snapObjects.Count);
    }

    PFlags Flags(ServerPlayer p)
    {
        var f = PFlags.None;
        var b = p.LastInput.Buttons;
        if (p.Move.Crouched) f |= PFlags.Crouched;
        if (p.Move.Prone) f |= PFlags.Prone;
        if (p.God) f |= PFlags.God;
        // Lean flags trigger only past ±0.3, and left takes precedence.
        if (p.Move.Lean < -.3f) f |= PFlags.LeanLeft;
        else if (p.Move.Lean > .3f) f |= PFlags.LeanRight;
        // Holding aim doesn't set Aiming for a weapon that SpinsUp.
        if ((b & Buttons.Aim) != 0 && !AimConeState.SpinsUp(p.Held?.Weapon)) f |= PFlags.Aiming;
        if ((b & Buttons.Sprint) != 0) f |= PFlags.Sprinting;
        if ((b & Buttons.Fire) != 0) f |= PFlags.Firing;
        if (p.Ride != null) f |= PFlags.Chinook;
        if (p.ReloadEnd > 0) f |= PFlags.Reloading;
        if (p.Move.Grounded) f |= PFlags.Grounded;
        if (p.Bleeding) f |= PFlags.Bleeding;
        if (p.UseEnd > 0 || p.HealPending > 0) f |= PFlags.Healing;
        if (p.ReviveTarget != 0) f |= PFlags.Reviving;
        if (p.Disconnected) f |= PFlags.Disconnected;
        return f;
    }

    /// <summary>
    /// Returns a target only for a visible match player who is dead or spectating, and only if the
    /// target is another living human. Otherwise it returns null.
    /// </summary>
    ServerPlayer? SpecTarget(ServerPlayer p)
        => (p.InMatch && !p.Alive && !p.Vanish && p.Move.Mode is MoveMode.Dead or MoveMode.Spectate)
            && p.Spectating != 0 && p.Spectating != p.Id && Players.TryGetValue(p.Spectating, out var s) && s.Alive && !s.Npc ? s : null;

    // Inventory is private (reliable, emit to owner only).
    void SendInventoryIfChanged(ServerPlayer p)
    {
        // The inventory sent is the spectated player's if there is one, or else the player's own.
        var who = SpecTarget(p) ?? p;
        int v = who.Inv.Version;
        // The inventory is resent only when its version changes or the player it belongs to
        // changes.
        if (v == p.InvSentVersion && who.Id == p.InvSentOf) return;
        p.InvSentVersion = v; p.InvSentOf = who.Id;
        // Message 106 carries Main, Belt, Wear and Pack in that order, sent reliable-ordered to
        // this peer alone.
        _w.Reset(); _w.Put((byte)106); Wire.PutContainer(_w, who.Inv.Main); Wire.PutContainer(_w, who.Inv.Belt);
        Wire.PutContainer(_w, who.Inv.Wear); Wire.PutContainer(_w, who.Inv.Pack);
        p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
    }
}

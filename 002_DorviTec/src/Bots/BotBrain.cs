using System.Numerics;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Bots;

/// <summary>One tick of decision-making per bot: reads its body's world and tells it what to do.</summary>
public sealed partial class BotBrain
{
    // --- weapon choice ------------------------------------------------------------------------
    float WeaponScore(Item it, float dist)
    {
        var w = it.Weapon;
        if (w == null) return -1;
        // Melee scores at a fifth of its damage rate, so any gun with ammo usually outranks it.
        if (w.Kind == WeaponKind.Melee) return w.Damage / MathF.Max(0.1f, w.RepeatDelay) * 0.2f;
        // Guns need ammo they can actually be loaded with (launchers have none - skip).
        var ammo = it.Ammo + Count(ItemDefs.AmmoItem(w.Ammo));
        // Launchers score -1 even when ammo is carried.
        if (ammo <= 0 || w.Kind == WeaponKind.Launcher) return -1;
        // Damage per second over all pellets. For example, 20 damage x 8 pellets / 0.8 s = 200,
        // which becomes 320 under 15 m. Past 60 m, single-shot guns scale by 1.5/AimCone, clamped
        // to 0.4–2.
        float s = w.Damage * MathF.Max(1, w.Pellets) / MathF.Max(0.05f, w.RepeatDelay);
        // Shotguns win close and lose the distance.
        if (w.Pellets > 1) s *= dist < 15 ? 1.6f : dist > 30 ? 0.3f : 1f;
        else if (dist > 60) s *= MathX.Clamp(1.5f / MathF.Max(0.1f, w.AimCone), 0.4f, 2f);
        return s;
    }

    // --- health -------------------------------------------------------------------------------
    bool TryUseMed(double now, bool bleed)
    {
        long stage = BotTiming.Start();
        // The finally records the stage time on every exit.
        try { return TryUseMedNow(now, bleed); }
        finally { BotTiming.Add(BotStage.Health, stage); }
    }

    bool TryUseMedNow(double now, bool bleed)
    {
        int best = -1; float bestScore = 0;
        for (int i = 0; i < 6; i++)
        {
            var it = Belt(i);
            var med = it?.Def?.Med;
            // Meds that are food are left to EatDrink.
            if (med == null || it.Def.Cat == ItemCat.Food) continue;
            float s = BotCraftRules.MedScore(med, _b.Health, _b.HealPending, bleed);
            if (s > bestScore) { bestScore = s; best = i; }
        }
        if (best < 0) { MedToBelt(); return false; }   // nothing in hand: move one in
        _useSlot = best;
        _useStarted = now;
        // The amount at the start is what ContinueUse compares against, and a smaller count there
        // ends the use.
        _useAmount = Belt(best).Amount;
        _slot = (byte)best;
        NoteMedUsed(Belt(best).Def);
        if (bleed) Interlocked.Increment(ref Bandaged); else Interlocked.Increment(ref Heals);
        Doing = bleed ? "bandaging" : "healing";
        return true;
    }

    bool ContinueUse(double now)
    {
        // The use ends when the slot empties, the amount drops below what it was at the start (one
        // was used up), after 8 s, or when a target was seen in the last 0.3 s once the use is
        // past its first 0.5 s. && binds tighter than ||, so that last pair is tested as one
        // clause.
        var it = Belt(_useSlot);
        // Healing stops when the player moves off the spot or gets shot - the server ends the
        // use, and the bot should notice and try again somewhere safe.
        if (it == null || it.Amount < _useAmount || now - _useStarted > 8 || now - _targetSeenAt < 0.3 && now - _useStarted > 0.5)
        {
            _useSlot = -1;
            return false;
        }
        _slot = (byte)_useSlot;
        _btn |= Buttons.Crouch;                 // healing is slower while running
        // Fire is set only in even 1/30 s buckets, so the button is released between presses. It
        // is pressed only when the med slot is already active and no use is running.
        if (_b.ActiveSlot == _useSlot && !_b.Using && ((int)(now * 30) & 1) == 0) _fire = true;
        Doing = "healing";
        return true;
    }

    // --- food -----------------------------------------------------------------------------------
    bool EatDrink()
    {
        long stage = BotTiming.Start();
        try { return EatDrinkNow(); }
        finally { BotTiming.Add(BotStage.Health, stage); }
    }

    bool EatDrinkNow()
    {
        bool thirstyEnough = _b.Hydration < Metabolism.HydrationMax * 0.45f;
        bool hungryEnough = _b.Calories < Metabolism.CaloriesMax * 0.4f;
        bool needsHealFood = HurtEnoughToEat();
        if (!thirstyEnough && !hungryEnough && !needsHealFood) return false;
        // Prefer a food that does what's needed: water for thirst, a can for hunger, a healing
        // food when health is low enough to need the heal (see BotHealthRules).
        var best = (ContainerId.Main, -1); float bestScore = 0;
        foreach (var (cid, arr) in Containers())
            for (int i = 0; i < arr.Length; i++)
            {
                var def = arr[i]?.Def;
                var med = def?.Med;
                if (med == null || def.Cat != ItemCat.Food) continue;
                float s = (thirstyEnough ? med.Hydration : 0) + (hungryEnough ? med.Calories : 0) + HealOf(med);
                // When she is only hurt, the score is the heal alone, and the food counts only if
                // BotHealthRules agrees.
                if (!thirstyEnough && !hungryEnough && !BotHealthRules.EatToHeal(_b.Health, _b.Calories, HealOf(med))) continue;
                // Poisoning/radiation food is never worth it.
                if (med.PoisonChange > 0 || med.RadChange > 0) s -= 50;
                if (s > bestScore) { bestScore = s; best = (cid, i); }
            }
        if (best.Item2 < 0) return false;
        // Read before consuming, so the def is still at hand for the counts below.
        var item = (best.Item1 == ContainerId.Main ? _b.Main : _b.Belt)[best.Item2];
        _b.ItemAction(best.Item1, best.Item2, 1);  // consume one
        // Counted as a drink when it gives more hydration than calories.
        if (item.Def.Med.Hydration > item.Def.Med.Calories) Interlocked.Increment(ref Drunk);
        else Interlocked.Increment(ref Eaten);
        Doing = "eating";
        return false;
    }

    // --- fighting -----------------------------------------------------------------------------
    void Downed(MoveState st, double now)
    {
        // Wounded: if a mate is up, crawl to her.
        if (now >= _nextScan) { _nextScan = now + 0.3; _b.Players(st.Pos, 150, _players); }
        // A mate who is up comes first. In the fallback, the 0.01 x nudge keeps Normalize off a
        // zero vector (NaN) when she lies on the target's spot.
        foreach (var p in _players)
            if (p.Mate && p.Mode == MoveMode.Walk) { MoveTo(p.Pos, false, 0.4f); Doing = "downed"; return; }
        // Alone: crawl away from the last target.
        if (_target != 0) { var away = st.Pos + Vector3.Normalize(st.Pos - _targetPos + new Vector3(0.01f, 0, 0)) * 10; MoveTo(away, false, 0.4f); }
        _lastMz = _mz;
        Doing = "downed";
    }

    // --- looting ------------------------------------------------------------------------------
    bool LootGoal(MoveState st, double now)
    {
        var b = _b;
        var goal = _goal != 0 ? b.Entity(_goal) : null;
        // An opened container is worth no more visits, except airdrops and corpses, which stay
        // goals while open.
        if (goal == null ||
            goal.Kind == EntKind.Container && goal.State != 0 && goal.Sub is not (byte)LootKind.Airdrop and not (byte)LootKind.Corpse ||
            now > _goalDeadline)
        {
            // Useless or overdue goals: the deadline case is the bot that ghosts toward an
            // item forever.
            if (_goal != 0 && goal != null && now > _goalDeadline)
            {
                Interlocked.Increment(ref GaveUpDeadline);
                DropGoal(now, 90);
            }
            _goal = 0;
            goal = null;
        }
        if (now >= _nextGoalPick)
        {
            _nextGoalPick = now + (GunNeed(now) is BotGunNeed.Ammo or BotGunNeed.Gun ? 2 : 1.5);
            long stage = BotTiming.Start();
            PickLootGoal(st, now);
            BotTiming.Add(BotStage.LootPick, stage);
            goal = _goal != 0 ? b.Entity(_goal) : null;
        }
        // Hysteresis with the picker, which accepts goals within 36 m of the leader: a goal is
        // kept until it is 44 m away. When catching up, it is kept while it is still within 8 m of
        // her.
        if (goal != null && !OffLeash(now) && Leader(out var mate) && MathX.Dist2D(goal.Pos, mate.Pos) > 44)
            if (!_catchingUp || MathX.Dist2D(goal.Pos, st.Pos) >= 8) { _goal = 0; goal = null; }
        if (goal != null && DangerZoneAt(goal.Pos, 0, out _) != null) { _goal = 0; goal = null; }
        if (goal == null) return false;

        float dist = MathX.Dist2D(st.Pos, goal.Pos);
        float dy = goal.Pos.Y - st.Pos.Y;
        bool isBarrel = goal.Kind == EntKind.Container && goal.Sub == (byte)LootKind.Barrel;
        if (isBarrel && dist < 3) _noJumpUntil = now + 0.5;
        // On top means within 1.1 m horizontally and more than 0.5 m above its base.
        if (isBarrel && dist < 1.1f && -dy > 0.5f)
        {
            // On a barrel top: step off on the away side first, then come around.
            var fromC = st.Pos - goal.Pos; fromC.Y = 0;
            // Standing exactly over the centre would give a zero direction, so her facing is used
            // instead.
            if (fromC.LengthSquared() < 0.001f) fromC = new Vector3(-MathF.Sin(_yaw), 0, -MathF.Cos(_yaw));
            var away = -fromC;
            _yaw = MathF.Atan2(-away.X, -away.Z);
            _pitch = -0.6f;
            _mz = -127;
            _navMoved = true;
            Doing = "stepping off a barrel";
            return true;
        }
        if ((dist < (isBarrel ? 1.3f : 1.8f) && MathF.Abs(dy) < OtherFloor) ||
            (isBarrel && dist < 1.9f && _stuck > 0)) // a barrel that keeps pushing us away: work from here
        {
            // Close enough: look at it and use it; crates open, barrels are broken.
            var aim = goal.Pos + new Vector3(0, isBarrel ? 0.6f : 0.4f, 0) - b.Eye;
            float al = MathF.Max(0.01f, aim.Length());
            _yaw = MathF.Atan2(-aim.X, -aim.Z);
            _pitch = MathF.Asin(MathX.Clamp(aim.Y / al, -1, 1));
            if (isBarrel)
            {
                // Barrels are hit till they pop: prefer a working melee, else an empty slot.
                int w = FindBelt(it => it.Def?.Weapon?.Kind == WeaponKind.Melee && !Durability.Broken(it));
                _slot = (byte)(w >= 0 ? w : FreeBeltSlot() >= 0 ? FreeBeltSlot() : 0);
                _fire = ((int)(now * 30) & 1) == 0;
                Doing = "breaking a barrel";
                return true;
            }
            if (now >= _nextUse)
            {
                b.Use(goal.Id);
                _nextUse = now + 0.6;
                _lootUntil = now + 4;
                _lootOpenedAt = now;
                NoteLootUse(goal);
                if (goal.Kind is EntKind.WorldItem or EntKind.Collectible)
                {
                    Interlocked.Increment(ref PickedUp);
                    _ignore[goal.Id] = now + 45;
                    _goal = 0;
                }
                else if (goal.Kind == EntKind.Container) Interlocked.Increment(ref Opened);
                // The sixth use in a row (counter past 4) gives up on the goal.
                if (++_useTries > 4) { Interlocked.Increment(ref GaveUpUse); DropGoal(now, 120); _useTries = 0; }
            }
            Doing = "using";
            return true;
        }
        // Goals only a ladder reaches.
        if (LadderForGoal(st, now)) return true;
        if (_goal != _lootRouteFor)
        {
            // A new goal gets one straight-line walk first (most same-floor loot needs no
            // navigation); only a bot that actually gets stuck comes back to the route below.
            _lootRouteFor = _goal;
            _lootRouted = false;
            _lootRouteArm = now + 0.3;
        }
        // Routing turns on at most once per goal, and only after 0.3 s: when the goal is far or on
        // another floor and the nav failed, was partial, or she got stuck. It then stays on for
        // that goal.
        if (!_lootRouted && now > _lootRouteArm &&
            (dist > 1.8f || MathF.Abs(dy) >= OtherFloor) &&
            (_nav.LastFailed || _nav.LastPartial || _stuck >= 1))
            _lootRouted = true;
        var goalAt = goal.Pos;
        bool usedRoute = false;
        bool near = dist < FloorNear;
        if (_lootRouted && st.Mode != MoveMode.Swim)
        {
            usedRoute = RouteWalk(st, goal.Pos, 2f, now, false, out goalAt, out var dead, 1, near);
            // Nothing routes up there, but a ladder may.
            if (dead && dy >= OtherFloor && LadderUpTo(st, goal, now)) return true;
            // Fully explored and nothing connects: drop the goal instead of letting the stuck
            // path grind toward it.
            if (dead) { _route = null; Interlocked.Increment(ref GaveUpNoWay); NoteNoWay(goal, st); DropGoal(now, NoWayFirstSeconds); return false; }
        }
        // A goal nothing at all is known to reach right now: straight-line tries can't be the
        // answer.
        if (!usedRoute && GoalHopeless(dist, dy, now))
        {
            Interlocked.Increment(ref GaveUpHopeless);
            DropGoal(now, NoWayFirstSeconds);
            return false;
        }
        // Reset while walking, so the 5-use limit counts only uses made in a row within reach.
        _useTries = 0;
        MoveTo(goalAt, dist > 6, usedRoute ? 1.5f : 0.3f, false, near);
        _lastMz = _mz;
        Doing = goal.Kind == EntKind.WorldItem ? "going to an item" : isBarrel ? "going to a barrel" : "going to a crate";
        if (MathF.Abs(dy) >= OtherFloor) Doing += dy > 0 ? " upstairs" : " downstairs";
        return true;
    }

    void PickLootGoal(MoveState st, double now)
    {
        // One pass over what's around: the best-scoring loot within reach becomes the goal.
        var b = _b;
        _brainNow = now;
        // Expired entries are pruned only once the map passes 40 entries. _ignore is pruned the
        // same way past 300 at the end.
        if (_letGo.Count > 40)
            foreach (var k in _letGo.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList()) _letGo.Remove(k);
        var gunNeed = GunNeed(now);
        bool wantsGear = gunNeed is BotGunNeed.Ammo or BotGunNeed.Gun;
        b.Entities(st.Pos, wantsGear ? 150 : 90, _ents);
        uint bestId = 0;
        // Scores must beat 0.05. If none does, bestId stays 0 and the goal is cleared below.
        float best = 0.05f, bestDist = 0;
        float bestHop = 0;
        bool hasMeleeAlready = FindBelt(it => it.Def?.Weapon?.Kind == WeaponKind.Melee) >= 0;
        var medBoost = BotHealthRules.CrateBoost(b.Health, MedsCarried());
        bool zoneRun = wantsGear && ZoneRun(st);
        // Aims at the next circle once the ring is shrinking or will start within 60 s. The radius
        // keeps a 5% margin, and with no zone it never excludes anything.
        bool zoneLast = b.HasZone && (b.Zone.Shrinking || b.Zone.ShrinkStart - b.Zone.ZoneTime < 60);
        var zoneCenter = b.HasZone
            ? new Vector3(zoneLast ? b.Zone.NextCenter.X : b.Zone.CurCenter.X, 0,
                zoneLast ? b.Zone.NextCenter.Y : b.Zone.CurCenter.Y)
            : Vector3.Zero;
        float zoneR = b.HasZone ? (zoneLast ? b.Zone.NextRadius : b.Zone.CurRadius) * 0.95f : float.MaxValue;
        bool onLeash = Leader(out var leash) && !OffLeash(now);
        var leashPos = leash.Pos;
        var spot = !onLeash ? default : Spot(leash, now);
        foreach (var e in _ents)
        {
            // A barrel is usual loot, a crate a decent prize, and the better grades the best.
            float value;
            if (e.Kind == EntKind.WorldItem)
            {
                if (_letGo.TryGetValue(e.Def, out var until) && until > now && !(wantsGear && GunBearing(e, gunNeed)))
                    continue; // let go of recently - unless it's the gear she needs
                value = ItemValue(e.Def, e.Amount) * 1.2f;
                // With the bag full, an item must beat the least valuable thing carried by more
                // than 0.6.
                if (FreeMainSlots() == 0 && value <= LeastCarried() + 0.6f) continue;
            }
            // Good food lying around counts too.
            else if (e.Kind == EntKind.Collectible && IsGoodFood(e.Def)) value = ItemValue(e.Def, e.Amount) * 1.2f;
            else if (e.Kind != EntKind.Container) continue;
            else if (e.Sub is (byte)LootKind.BotInventory or (byte)LootKind.Trade) continue;
            else if (e.State != 0 && e.Sub is not (byte)LootKind.Airdrop and not (byte)LootKind.Corpse) continue;
            else value = e.Sub switch
            {
                // Barrels are worth more with a melee weapon to break them with.
                (byte)LootKind.Barrel => hasMeleeAlready ? 1.6f : 0.9f,
                (byte)LootKind.Crate => 3f,
                (byte)LootKind.Military => 5f,
                (byte)LootKind.Elite => 7f,
                (byte)LootKind.Airdrop => 9f,
                (byte)LootKind.Ground => 2.5f,
                (byte)LootKind.Corpse => 5f,     // someone else's pack
                _ => 1f,
            };
            if (e.Kind == EntKind.Container) value *= medBoost;    // hurt without meds to speak of: crates are where meds are
            if (value <= 0.3f) continue;
            if (_ignore.TryGetValue(e.Id, out var until2) && until2 > now) continue;
            if (NoWayInNow(e.Id, now)) continue;   // no way there for now
            if (DangerZoneAt(e.Pos, 0, out _) != null) continue;   // that's where she gets shot
            var pos = e.Pos;
            float d = System.Numerics.Vector3.Distance(pos, st.Pos);
            bool wantsThis = wantsGear && GunBearing(e, gunNeed);
            bool comfortNeed = BetterGunHere(e, value, d) || NeededFoodHere(e, d) ||
                NeededMedHere(e, d) || NeededGearHere(e, value, d);
            // Outside the ring the storm gets her; gear she needs is worth it while the storm
            // leaves time.
            if (b.HasZone &&
                (wantsThis ? !StormClear(pos, d) : MathX.Dist2D(pos, zoneCenter) > zoneR)) continue;
            // Running for the zone: only the gear she needs is worth a stop.
            if (zoneRun && !wantsThis) continue;
            // On a leash: stay near the leader unless catching up.
            if (onLeash && MathX.Dist2D(pos, leashPos) > 36 && !(_catchingUp && Vector3.Distance(pos, st.Pos) < 8)) continue;
            if (onLeash && !_catchingUp && !comfortNeed &&
                !(wantsThis && MathX.Dist2D(pos, leashPos) >= 8 || MathX.Dist2D(pos, spot) <= 14)) continue;
            // Low-value loot right by the leader (under 6 m) is left unless it meets a need.
            if (onLeash && value < 5 && !comfortNeed && MathX.Dist2D(pos, leashPos) < 6) continue;
            float dy = MathF.Abs(pos.Y - st.Pos.Y);
            // Other floors are skipped when no way is known or when they are more than 9 m up or
            // down.
            if (dy >= OtherFloor && (NoWayThere(e.Id, now) || dy > 9)) continue;
            // Worked example: a crate (3) with GunScale 1 at d = 12 and dy = 0 gives 3*12/24 =
            // 1.5. At dy = 5 it gives 1.5/1.5 = 1.0. Height only costs beyond 3 m.
            float score = value * GunScale(e, gunNeed, d, value) * 12 / (d + 12) / (1 + MathF.Max(0, dy - 3) * 0.25f);
            if (now - _targetSeenAt < 20 && Vector3.Distance(_targetPos, pos) < 30) score *= 0.3f;  // grey, not off-limits
            if (b.Map.WaterLevel(pos.X, pos.Z) > pos.Y + 0.8f) score *= 0.2f;               // wading into the sea
            // The current goal gets 1.3x so near-equal candidates don't swap it every pick.
            if (e.Id == _goal) score *= 1.3f;
            if (score <= best) continue;
            best = score; bestId = e.Id; bestDist = d; bestHop = dy;
        }
        if (bestId != _goal)
        {
            NoteGoalPicked(bestId);
            _goal = bestId; _goalSince = now;
            // The deadline covers the walk plus the floors to climb.
            _goalDeadline = now + BotGunRules.GoalSeconds(bestDist + bestHop * 4);
            _goalCheckAt = now + 8;
            _goalCheckDist = bestDist;
            _goalNoProg = 0;
        }
        if (_ignore.Count > 300)
            foreach (var k in _ignore.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList()) _ignore.Remove(k);
    }

    void Looting(double now)
    {
        var b = _b;
        _mz = 0;
        Doing = "looting";
        _lastMz = 0;
        _brainNow = now;
        var loot = b.Loot;
        int pick = -1; float pickVal = 0.45f;
        for (int i = 0; i < loot.Length; i++)
        {
            if (loot[i] == null) continue;
            float v = ItemValue(loot[i].DefId, loot[i].Amount);
            if (v > pickVal) { pickVal = v; pick = i; }
        }
        // Nothing worth taking from an open crate: throw its contents out so the box is done,
        // and remember what was let go.
        var src = _ents.Find(x => x.Id == b.LootEntity);
        // This check runs before the close below, so a crate with nothing worth taking keeps
        // emptying for up to 4 s past _lootUntil. src comes from the last scan and is null if the
        // box wasn't in it, and then nothing is thrown out.
        if (pick < 0 && now <= _lootUntil + 4 && src is { Kind: EntKind.Container } &&
            src.Sub is (byte)LootKind.Crate or (byte)LootKind.Military or (byte)LootKind.Elite or (byte)LootKind.Ground)
        {
            int first = Array.FindIndex(loot, x => x != null);
            if (first >= 0)
            {
                Doing = "emptying a crate";
                // Every other tick, like the picks: one item out at a time.
                if (((int)(now * 30) & 1) != 0) return;
                // Keyed by item def, so PickLootGoal skips these items on the ground for 240 s
                // unless they are the gear she needs. Dropped junk doesn't pull her straight back.
                _letGo[loot[first].DefId] = now + 240;
                b.Drop(ContainerId.Loot, first, loot[first].Amount);
                return;
            }
        }
        if (pick < 0 || now > _lootUntil)
        {
            // Opened and closed without taking anything.
            if (!_tookFromLoot)
            {
                Interlocked.Increment(ref OpenedNothing);
                // Remember a container that gave nothing.
                _junkSeen.Add(b.LootEntity);
            }
            _tookFromLoot = false;
            b.CloseLoot();
            // A box that's done gets ignored for a while.
            if (_goal == b.LootEntity) _ignore[_goal] = now + 300;
            _goal = 0;
            return;
        }
        // One item per pick, on even 1/30 s buckets only.
        if (((int)(now * 30) & 1) != 0) return;
        // Bag full: make room by dropping something worth less, or give up on this box.
        if (FreeMainSlots() == 0 && !Stacks(loot[pick]))
        {
            if (!DropWorst(pickVal)) { b.CloseLoot(); _ignore[b.LootEntity] = now + 300; _goal = 0; }
            return;
        }
        b.MoveItem(ContainerId.Loot, pick, ContainerId.Main, 255, loot[pick].Amount);
        _tookFromLoot = true;
        // Each take extends the window to at least 1 s from now.
        _lootUntil = Math.Max(_lootUntil, now + 1);   // keep looting while items keep coming
    }

    /// <summary>
    /// True only when one existing stack of the same def has room for the whole amount. Partial
    /// fits don't count.
    /// </summary>
    bool Stacks(Item it)
    {
        var def = it.Def;
        if (def == null || !def.Stackable) return false;
        foreach (var (_, arr) in Containers())
            foreach (var x in arr)
                if (x != null && x.DefId == it.DefId && x.Amount + it.Amount <= def.MaxStack) return true;
        return false;
    }

}

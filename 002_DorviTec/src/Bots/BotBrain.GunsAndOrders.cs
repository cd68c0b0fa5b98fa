using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using System.Numerics;

namespace DorviTec.Bots;

/// <summary>One bot's head. It looks at what the client shows, thinks, and gives orders.</summary>
public sealed partial class BotBrain
{
    private bool ZoneRun(MoveState st)
    {
        if (!_b.HasZone) return false;
        var z = _b.Zone;
        // Zone centres are 2D, with their Y standing for the map's Z.
        float cur = MathX.Dist2D(st.Pos, new Vector3(z.CurCenter.X, 0, z.CurCenter.Y));
        float next = MathX.Dist2D(st.Pos, new Vector3(z.NextCenter.X, 0, z.NextCenter.Y));
        // Counts as closing once the shrink is under way or due within 45 s.
        bool closing = z.Shrinking || z.ShrinkStart - z.ZoneTime < 45;
        // Runs when past 93% of the current radius, or, while closing, past 90% of the next one.
        return cur > z.CurRadius * 0.93f || (closing && next > z.NextRadius * 0.9f);
    }

    private BotGunNeed GunNeed(double now)
    {
        if (now < _gunNeedAt) return _gunNeed;
        // The answer is cached for half a second. The cached value is returned until then.
        _gunNeedAt = now + 0.5f;
        bool gun = false, bow = false, dry = false;
        foreach (var it in AllItems())
        {
            var w = it.Weapon; if (w == null || Durability.Broken(it)) continue;
            // A weapon is loaded with rounds in it or matching ammo in the inventory.
            bool loaded = it.Ammo + Count(ItemDefs.AmmoItem(w.Ammo)) > 0;
            if (w.Kind == WeaponKind.Gun)
            {
                if (loaded) gun = true; else dry = true;
            }
            else if (w.Kind == WeaponKind.Bow && loaded) bow = true;
        }
        return _gunNeed = BotGunRules.Need(gun, bow, dry);
    }

    /// <summary>True if this is the kind of find the bot wants right now.</summary>
    private bool GunBearing(NetEntity e, BotGunNeed need)
    {
        if (e.Kind == EntKind.Container)
        {
            var k = (LootKind)e.Sub;
            return k == LootKind.Military || k == LootKind.Elite || k == LootKind.Storage ||
                   k == LootKind.Crate;
        }
        if (e.Kind != EntKind.WorldItem) return false;
        var d = ItemDefs.Get(e.Def);
        if (d == null) return false;
        var weapon = d.Weapon;
        if (weapon != null && weapon.Kind == WeaponKind.Gun) return true;
        // A bow is wanted only when the bot has no usable weapon at all.
        if (weapon != null && weapon.Kind == WeaponKind.Bow && need == BotGunNeed.Gun) return true;
        return d.Cat == ItemCat.Ammo && need == BotGunNeed.Ammo && AmmoForDryGun(e.Def);
    }

    /// <summary>True if this ammo fits a gun the bot carries that is out of rounds.</summary>
    private bool AmmoForDryGun(ushort ammoDef)
    {
        foreach (var it in AllItems())
        {
            var w = it.Weapon;
            if (w is not { Kind: WeaponKind.Gun or WeaponKind.Bow } || Durability.Broken(it)) continue;
            if (it.Ammo + Count(ItemDefs.AmmoItem(w.Ammo)) <= 0 && ItemDefs.AmmoItem(w.Ammo) == ammoDef) return true;
        }
        return false;
    }

    private float GunScale(NetEntity e, BotGunNeed need, float distance, float value)
    {
        if (e.Kind == EntKind.Container) return BotGunRules.ContainerScale(need, (LootKind)e.Sub);
        var d = ItemDefs.Get(e.Def);
        if (d == null) return 1;
        if (d.Weapon?.Kind is WeaponKind.Gun or WeaponKind.Bow && d.Cat == ItemCat.Weapon)
        {
            // a gun to have, or one strictly better than what it carries: the bigger the lift, the further it will come.
            if (need == BotGunNeed.Gun || need == BotGunNeed.Upgrade)
                return (d.Weapon.Kind == WeaponKind.Gun ? 3f : 1.5f) + GunQuality(d) * 1.2f;
            // A weapon the bot does not need still pulls it only when its value is at least 4.5
            // and it is within 35 m.
            if (value >= 4.5f && distance < 35f) return 2f + GunQuality(d);
            return 1;
        }
        if (need == BotGunNeed.Ammo && d.Cat == ItemCat.Ammo && AmmoForDryGun(e.Def)) return 4;
        return 1;
    }

    /// <summary>How good a gun is, 0 to 1.</summary>
    private static float GunQuality(ItemDef d)
    {
        var w = d.Weapon!;
        // Damage per second scaled so 400 maps to 1. For example, 20 damage × 8 pellets every 0.8
        // s gives 200/400 = 0.5. Zero pellets count as one, and the delay is floored at 0.05 s so
        // it never divides by zero.
        return MathX.Clamp(w.Damage * MathF.Max(1f, w.Pellets) / MathF.Max(0.05f, w.RepeatDelay) / 400f, 0, 1);
    }

    /// <summary>True when the item on the ground would be a real upgrade, not just a pocket change.</summary>
    private bool BetterGunHere(NetEntity e, float value, float distance)
    {
        // Needs value 5, higher than the 4.5 that GunScale uses.
        if (e.Kind != EntKind.WorldItem || value < 5f || distance > 35f) return false;
        var w = ItemDefs.Get(e.Def)?.Weapon;
        return w != null && w.Kind is WeaponKind.Gun or WeaponKind.Bow;
    }

    /// <summary>True when a spot is far enough inside the safe circle to walk to.</summary>
    private bool StormClear(Vector3 p, float walk)
    {
        if (!_b.HasZone) return true;
        var z = _b.Zone;
        // Shrink speed in metres per second: the radius still to lose over the time left, times
        // the zone speed. A ring going from 300 to 150 m with 60 s left at speed 1 closes 2.5 m/s.
        // Before the shrink starts, the time left runs from ShrinkStart, and it is floored at 1 s.
        // Outside the 60 s lead-in the speed is 0.
        float closing = z.Shrinking || z.ShrinkStart - z.ZoneTime < 60 ? MathF.Max(0, (z.CurRadius - z.NextRadius) / MathF.Max(1, z.ShrinkEnd - MathF.Max(z.ZoneTime, z.ShrinkStart)) * MathF.Max(1, z.Speed)) : 0;
        // The first argument is the margin inside the current ring, negative when the spot is
        // already outside. 12 m is the spare margin.
        return BotGunRules.StormClears(z.CurRadius - MathX.Dist2D(p, new Vector3(z.CurCenter.X, 0, z.CurCenter.Y)), walk, closing, 12f);
    }

    /// <summary>True when the bot needs a gun and its loot goal holds one it can reach before the storm.</summary>
    private bool GunDetour(MoveState st, double now)
    {
        var need = GunNeed(now);
        // Ammo alone is not worth a detour.
        if (need == BotGunNeed.None || need == BotGunNeed.Ammo) return false;
        // The loot goal is re-picked at most every 2 s.
        if (now >= _nextGoalPick) { _nextGoalPick = now + 2; PickLootGoal(st, now); }
        var e = _goal != 0 ? _b.Entity(_goal) : null;
        return e != null && GunBearing(e, need) && StormClear(e.Pos, MathX.Dist2D(e.Pos, st.Pos));
    }

    /// <summary>True while the bot still needs a gun and no target is both close and freshly seen.</summary>
    private bool KeepLootingForGun(double now, MoveState st)
    {
        var need = GunNeed(now);
        // A target only counts as engaged if seen within 0.6 s and within 7 m.
        return (need == BotGunNeed.Gun || need == BotGunNeed.Upgrade)
            && (_target == 0 || now - _targetSeenAt >= 0.6 || Vector3.Distance(_targetPos, st.Pos) >= 7f);
    }

    /// <summary>The best gun or bow this bot carries, 0 when there is neither.</summary>
    private float BestGunScore()
    {
        float best = 0;
        foreach (var item in AllItems())
        {
            var w = item.Weapon; if (w == null || w.Kind is not (WeaponKind.Gun or WeaponKind.Bow) || Durability.Broken(item)) continue;
            best = MathF.Max(best, WeaponScore(item, 30f));
        }
        return best;
    }

    /// <summary>True once a goal has not got any closer for a while.</summary>
    private bool GoalHopeless(float d, float dy, double now)
    {
        // A goal on another floor counts twice its height gap, so a climb weighs as distance.
        d += MathF.Abs(dy) >= OtherFloor ? MathF.Abs(dy) * 2f : 0f;
        // More than 1.5 s since the last call means the pursuit was paused or is new. The window
        // restarts so an old distance is not compared.
        if (now - _goalTick > 1.5) { _goalCheckAt = now + 8; _goalCheckDist = d; _goalNoProg = 0; }
        _goalTick = now;
        if (now < _goalCheckAt) return false;
        _goalCheckAt = now + 8;
        // Less than 2.5 m gained in an 8 s window while more than 4 m away is a stall. Two stalls
        // in a row, at least 16 s, give up.
        if (_goalCheckDist - d < 2.5f && d > 4f) _goalNoProg++; else _goalNoProg = 0;
        _goalCheckDist = d;
        return _goalNoProg >= 2;
    }

    /// <summary>How many healing doses the bot carries right now, anywhere it counts.</summary>
    private int MedsCarried()
    {
        int n = 0;
        foreach (var it in AllItems())
            if (it.Def?.Med != null && it.Def.Cat != ItemCat.Food) n += it.Amount;
        return n;
    }

    // The doses a medical item can actually give.
    private static float HealOf(MedDef? m) => m == null ? 0f : m.Instant + m.OverTime;

    /// <summary>A find on the ground that heals, is worth healing with, and is close enough to collect.</summary>
    private bool NeededMedHere(NetEntity e, float distance)
    {
        if (e.Kind is not (EntKind.WorldItem or EntKind.Collectible) || distance >= 35f) return false;
        var it = ItemDefs.Get(e.Def);
        if (it?.Med == null || HealOf(it.Med) <= 0f) return false;
        if (it.Cat == ItemCat.Food && !IsGoodFood(e.Def)) return false;
        return BotHealthRules.WantsMed(_b.Health, _b.HealPending, MedsCarried());
    }

    /// <summary>Puts one heal on the hotbar, where the medical key can reach it. Only when it is worth a place.</summary>
    private bool MedToBelt()
    {
        var (src, slot) = FindInv(it => it.Def?.Med != null && it.Def.Cat == ItemCat.Medical);
        if (slot < 0) return false;
        int put = FreeBeltSlot();
        if (put < 0)
        {
            // Starting at 3.5 means only a belt item valued below 3.5 is ever pushed out.
            float worst = 3.5f; int worstAt = -1;
            for (int i = 0; i < 6; i++)
            {
                // Skips empty slots and the weapon in hand, but only when both the bot's slot and
                // the server's active slot agree on it.
                var held = Belt(i); if (held == null || (i == _slot && _b.ActiveSlot == i && held.Def?.Weapon != null)) continue;
                float v = BeltValue(held);
                if (v < worst) { worst = v; worstAt = i; }
            }
            put = worstAt;
        }
        if (put < 0) return false;
        // Moves the whole stack.
        _b.MoveItem(src, slot, ContainerId.Belt, put, _b.Main[slot]!.Amount);
        return true;
    }

    /// <summary>Notes a goal being set again. Three times for nothing is a node the searcher keeps coming back to.</summary>
    private void NoteGoalPicked(uint id)
    {
        if (id == 0) return;
        // Id 0 is "no goal" and is returned before this.
        int n = _goalPicks.GetValueOrDefault(id) + 1;
        _goalPicks[id] = n;
        // n == 3 counts each node once per clearing of the map.
        if (n == 3) { Interlocked.Increment(ref GoalRepeats); if (_junkSeen.Contains(id)) Interlocked.Increment(ref GoalRepeatsJunk); }
        // Clearing everything at 400 bounds memory but restarts every count.
        if (_goalPicks.Count > 400) _goalPicks.Clear();
    }

    /// <summary>True while this node is still inside a wait it drew after it failed.</summary>
    private static bool NoWayInNow(uint id, double now) => NoWayIn.TryGetValue(id, out var w) && w.Until > now;

    /// <summary>Records one failed grab and draws a wait before the node may be picked again.</summary>
    private void NoteNoWay(NetEntity ge, MoveState st)
    {
        var now = _b.Clock;
        NoWayIn.AddOrUpdate(ge.Id,
            _ => (1, now + NoWayFirstSeconds),
            (_, o) => (o.Fails + 1, now + Math.Min(NoWayMaxSeconds, NoWayFirstSeconds * Math.Pow(2, o.Fails))));
        if (NoWayIn.Count > 4000)
            foreach (var id in NoWayIn.Where(kv => kv.Value.Until < now).Select(kv => kv.Key).ToList()) NoWayIn.TryRemove(id, out _);
        // Past 2000 spots nothing more is recorded, not even repeat fails of spots already listed.
        if (NoWaySpots.Count > 2000) return;
        var kind = ge.Kind == EntKind.Container ? ((LootKind)ge.Sub).ToString() : ge.Kind.ToString();
        float dy = ge.Pos.Y - st.Pos.Y, d = MathX.Dist2D(ge.Pos, st.Pos);
        NoWaySpots.AddOrUpdate(ge.Id,
            _ => (ge.Pos, kind, dy, d, 1),
            (_, o) => (o.Pos, o.Kind, dy, d, o.Fails + 1));
    }

    /// <summary>The nodes that failed most, for the end of a run's log. Where to look first.</summary>
    public static string NoWayTop(int n) => string.Join("; ",
        NoWaySpots.OrderByDescending(kv => kv.Value.Fails).Take(n)
                  .Select(kv => $"#{kv.Key} {kv.Value.Kind} at {kv.Value.Pos.X:F0},{kv.Value.Pos.Y:F1},{kv.Value.Pos.Z:F0} x{kv.Value.Fails} (last from {kv.Value.From:F0} m, dy {kv.Value.Dy:F1})"));

    /// <summary>The loot goals given up and repeated, counted, for the end of the log.</summary>
    public static string LoopReport() =>
        $"loot goals given up: deadline {GaveUpDeadline}, no progress {GaveUpHopeless}, no way in {GaveUpNoWay}, would not open {GaveUpUse}; opened and took nothing {OpenedNothing}; same goal 3+ times {GoalRepeats} ({GoalRepeatsJunk} of them already found holding nothing wanted); {BotNav.RouteFailReport()}; most no-way spots: {NoWayTop(8)}";

    // ---------------- team orders ----------------

    /// <summary>The order that applies right now, discarding a trade asked for a minute ago nobody has answered.</summary>
    private BotOrder Order(double now)
    {
        var o = _b.Order;
        if (o.Kind == BotOrderKind.None) return o;
        // An unanswered trade lapses after 60 s, but only while nobody is looting the bot.
        if (o.Kind == BotOrderKind.Trade && now - o.At > 60 && _b.LootedBy == 0) return default;
        return o;
    }

    /// <summary>A leashed bot's own spot near the point it was sent to, so several do not stack on the same pixel.</summary>
    private Vector3 OrderSpot(Vector3 at, float r)
    {
        // Successive ids land about 137.5° apart, so bots spread evenly round the point.
        float a = _b.MyId * 2.399963f;
        var q = at + new Vector3(MathF.Cos(a) * r, 0, MathF.Sin(a) * r);
        // Off land, the bot uses the point itself.
        return _b.Map.IsLand(q.X, q.Z) ? q : at;
    }

    /// <summary>Acts on the player's team order. Returns false when there is none, or when looting is the thing sent off to do.</summary>
    private bool Ordered(MoveState st, double now)
    {
        var o = Order(now);
        if (o.Kind == BotOrderKind.None) { _lootReturning = false; return false; }
        // A new order is told apart by its time stamp. It resets the loot trip, gives it
        // NoWayFirstSeconds before heading back, and drops the loot goal.
        if (o.At != _orderSeen) { _orderSeen = o.At; _lootReturning = false; _lootBackAt = now + 60; _goal = 0; }
        switch (o.Kind)
        {
            case BotOrderKind.Move:
            case BotOrderKind.Hold:
            {
                // Hold goes to the exact point. Move fans each bot 2.5 m out.
                var spot = o.Kind == BotOrderKind.Hold ? o.Pos : OrderSpot(o.Pos, 2.5f);
                if (MathX.Dist2D(st.Pos, spot) > 2f)
                {
                    MoveTo(spot, true, 1.2f, false, false);
                    _lastMz = _mz;
                    Doing = "going where the player said";
                }
                else
                {
                    _mz = 0;
                    LookRound(now);
                    Doing = o.Kind == BotOrderKind.Hold ? "holding position" : "waiting at the spot";
                }
                return true;
            }
            case BotOrderKind.Defend:
            {
                var spot = OrderSpot(o.Pos, 5f);
                float mark = MathX.Dist2D(st.Pos, o.Pos);
                // Walks when beyond 14 m, or off its own spot by 3 m while beyond 6 m. Within 6 m
                // it stays put even off its spot, so it does not shuffle back and forth.
                if (mark > 14f || (MathX.Dist2D(st.Pos, spot) > 3f && mark > 6f))
                {
                    MoveTo(spot, true, 1.5f, false, false);
                    _lastMz = _mz;
                    Doing = "going to defend the spot";
                }
                else
                {
                    _mz = 0;
                    _btn |= Buttons.Crouch;
                    LookRound(now, o.Pos);
                    Doing = "defending the spot";
                }
                return true;
            }
            case BotOrderKind.Attack:
            {
                var enemy = o.Target != 0 ? Player(o.Target) : null;
                var spot = enemy?.Pos ?? o.Pos;
                // The marked player becomes the target only when the bot has none.
                if (enemy != null && _target == 0) { _target = o.Target; _targetPos = spot; }
                // With a gun the bot stops at 18 m. Without one it closes to 2 m.
                float need = HasGun() ? 18f : 2f;
                if (MathX.Dist2D(st.Pos, spot) > need)
                {
                    MoveTo(spot, true, 2f, false, false);
                    _lastMz = _mz;
                    Doing = enemy != null ? "attacking the marked player" : "attacking the spot";
                }
                else
                {
                    _mz = 0;
                    LookRound(now);
                    Doing = "at the spot to attack";
                }
                return true;
            }
            case BotOrderKind.Trade:
            {
                // With the giver dead or unseen, this returns false and normal behaviour takes
                // over.
                if (!Giver(o, out var give)) return false;
                if (MathX.Dist2D(st.Pos, give.Pos) > 2.6f)
                {
                    MoveTo(give.Pos, true, 1.8f, false, false);
                    _lastMz = _mz;
                    Doing = "coming over to trade";
                }
                else
                {
                    var to = give.Pos - st.Pos;
                    // Same yaw convention as the forward vector (-sin, 0, -cos) used when leaving
                    // a vine.
                    _yaw = MathF.Atan2(-to.X, -to.Z);
                    _pitch = 0f;
                    _mz = 0;
                    Doing = "trading";
                }
                return true;
            }
            case BotOrderKind.Loot:
            {
                if (!Giver(o, out var give)) return false;
                if (!_lootReturning)
                {
                    // Heads back once the time budget ends, it is 160 m out, or at most one bag
                    // slot is free. This stays set until a new order.
                    if (now >= _lootBackAt || MathX.Dist2D(st.Pos, give.Pos) > 160f || FreeSlots() <= 1) _lootReturning = true;
                }
                // Returning false lets the normal looting run.
                if (!_lootReturning) { Doing = "finding items for the player"; return false; }
                if (MathX.Dist2D(st.Pos, give.Pos) > 3f)
                {
                    MoveTo(give.Pos, true, 2f, false, false);
                    _lastMz = _mz;
                    Doing = "bringing the player what it found";
                    return true;
                }
                _mz = 0;
                // Hands over at most once a second.
                if (now >= _handOverNext) { _handOverNext = now + 1; _b.HandOver(o.By); }
                Doing = "handing over what it found";
                return true;
            }
        }
        return false;
    }

    /// <summary>True while a team order is in force, except while the bot brings the loot it found back to the player.</summary>
    private bool OffLeash(double now)
    {
        var k = Order(now).Kind;
        return k != BotOrderKind.None && (k != BotOrderKind.Loot || !_lootReturning);
    }

    /// <summary>The human the order came from, if they are alive and their position is known.</summary>
    private bool Giver(BotOrder o, out BotMate g)
    {
        foreach (var m in _mates) if (m.Id == o.By && m.Alive && m.PosKnown) { g = m; return true; }
        g = default; return false;
    }

    /// <summary>Empty bag slots, which is what looting would fill.</summary>
    private int FreeSlots()
    {
        int n = 0; foreach (var s in _b.Main) if (s == null) n++;
        return n;
    }

    /// <summary>Sweeps the view from side to side instead of holding one bearing, facing away from a point when given one.</summary>
    private void LookRound(double now, Vector3? outFrom = null)
    {
        // Phase is offset by MyId so bots do not sway in step. The sway is ±1.1 rad.
        float sway = MathF.Sin((float)now * 0.45f + _b.MyId) * 1.1f;
        // Within 0.8 m the facing direction is unreliable, so the bot spins instead.
        if (outFrom is Vector3 o && MathX.Dist2D(_b.Self.Pos, o) > 0.8f)
        {
            var to = _b.Self.Pos - o;
            _yaw = MathF.Atan2(-to.X, -to.Z) + sway;
        }
        else _yaw = _b.MyId * 0.9f + (float)now * 0.25f + sway;
        _pitch = 0f;
    }

    private bool Retreat(MoveState st, double now, Vector3 enemy, float dist, bool enemyDowned)
    {
        if (Tier == BotTier.Easy) return false;
        if (now < _retreatUntil)
        {
            var away = st.Pos - enemy; away.Y = 0;
            // A zero vector would normalize to NaN.
            if (away.LengthSquared() < 0.01f) away = new Vector3(1, 0, 0);
            var q = st.Pos + Vector3.Normalize(away) * 15f; q.Y = _b.Map.Height(q.X, q.Z);
            MoveTo(SafeTarget(q), true, 0.4f, false, false);
            _lastMz = _mz;
            _fire = false;
            Doing = "falling back to heal";
            return true;
        }
        float low = Tier == BotTier.Hard ? 45f : 30f;
        // Needs a standing enemy at least 12 m off, health under 45 (Hard) or 30, no cooldown, and
        // at least one med.
        if (enemyDowned || _b.Health >= low || dist < 12f || now < _retreatNext || MedsCarried() == 0) return false;
        // Retreats for 6 s. The next retreat is allowed 20 s after this one started.
        _retreatUntil = now + 6; _retreatNext = now + 20;
        Interlocked.Increment(ref Retreats);
        EndCover();
        // Recurses once. _retreatUntil is now ahead, so the first branch runs.
        return Retreat(st, now, enemy, dist, enemyDowned);
    }

    private sbyte StrafeInput(double now)
    {
        switch (Tier)
        {
            case BotTier.Easy:
                // The ±0.3 dead band leaves still spells between strafes. The phase comes from the
                // target id.
                if (MathF.Sin((float)now * 0.7f + _target) > 0.3f) return 80;
                if (MathF.Sin((float)now * 0.7f + _target) < -0.3f) return -80;
                return 0;
            case BotTier.Hard:
                // hard flips direction at a random interval
                if (now >= _strafeFlip)
                {
                    _strafeFlip = now + _rng.Range(0.25f, 0.8f);
                    // Flips only half the time, so the same direction can last several intervals.
                    _strafeDir = _rng.Next() < 0.5f ? -_strafeDir : _strafeDir;
                }
                return (sbyte)(_strafeDir * 127);
            default:
                // Frequency rises with Skill.
                return (sbyte)(MathF.Sin((float)now * (1.2f + Skill) + _target) > 0f ? 110 : -110);
        }
    }

    /// <summary>Clears the bot's part of the grouping state at the start of a game.</summary>
    private void ResetTeam()
    {
        _humanJumpAt = -1; _catchingUp = false; _followCheckAt = 0;
        _followWaterUntil = 0;
        _followPauseUntil = 0;
        _followLastD = float.MaxValue;
        _followNoProg = 0;
        _spreadRound = -1;
        _spotUntil = 0;
        _boardFor = 0; _boardOffAt = -1; _boardSkip.Clear();
        _reviveFor = 0; _reviving = 0; _reviveSkip.Clear();
        _route = null; _rc = Rc.Idle; _rcSkip.Clear(); _rcFails.Clear(); _rcBadZones.Clear();
    }

    /// <summary>Drops the team jobs the bot was busy with.</summary>
    private void ClearTeamBusy()
    {
        _reviving = 0;
        _rc = Rc.Idle;
        _catchingUp = false;
    }

    /// <summary>Follows a long route to a point, searching anew once the goal moves. Gives the next waypoint while there is one.</summary>
    private bool RouteWalk(MoveState st, Vector3 goal, float tolerance, double now, bool swim, out Vector3 wp, out bool blocked, int reach = 3, bool floor = false)
    {
        wp = goal;
        blocked = false;
        // Searches again when the goal moves past tolerance, floor mode changes, or a floor goal
        // shifts more than 2 m in height.
        if (_route == null || MathX.Dist2D(goal, _routeGoal) > tolerance || _route.Floor != (floor && BotNav.Floors) || (floor && MathF.Abs(goal.Y - _routeGoal.Y) > 2f))
        {
            _route = new BotNav.LongRoute();
            _route.Begin(st.Pos, goal, swim, reach, floor);
            _routeGoal = goal; _routeNext = 0; _routeMoved = now; _routeStalls = 0;
        }
        // The search is spread over calls, one Step each. The move timer is kept fresh so search
        // time never counts as a stall.
        if (!_route.Done) { _route.Step(_b, now); _routeMoved = now; return false; }
        if (!_route.Found) { blocked = true; return false; }
        var path = _route.Points;
        // Passes waypoints within 1.6 m on floors or 4.5 m outdoors. On floors the height must
        // also be within 1.2 m.
        while (_routeNext < path.Count && MathX.Dist2D(st.Pos, path[_routeNext]) < (floor ? 1.6f : 4.5f) && (!floor || MathF.Abs(st.Pos.Y - path[_routeNext].Y) < 1.2f)) { _routeNext++; _routeMoved = now; }
        if (_routeNext >= path.Count) return false; // already at the goal
        // Too far from the next waypoint: the route is dropped and searched again next call.
        if (MathX.Dist2D(st.Pos, path[_routeNext]) > 16f) { _route = null; return false; }
        // 18 s without passing a waypoint drops the route.
        if (now - _routeMoved > 18) { _routeMoved = now; _route = null; if (++_routeStalls >= 3) { _routeStalls = 0; blocked = true; } return false; }
        wp = path[_routeNext]; return true;
    }

    /// <summary>Gets off a vine by letting go and backing away.</summary>
    private void OffTheVine(MoveState st, double now)
    {
        Doing = "getting off a vine";
        var fwd = new Vector3(-MathF.Sin(_yaw), 0, -MathF.Cos(_yaw));
        if (st.Mode == MoveMode.VineSwing)
            _btn |= Buttons.Crouch;
        else
        {
            float above = st.Pos.Y - _b.Map.Height(st.Pos.X, st.Pos.Z);
            _mz = -127;
            // Jumps in one of every four 1/30 s ticks while less than 3 m above ground.
            if (above < 3f && (((int)(now * 30)) & 3) == 0) _btn |= Buttons.Jump;
        }
        _nav.Invalidate(_b, st.Pos, fwd, now);
        _sidestepUntil = now + 1.4;
        _treeDodgeUntil = now + 1.4;
        // Sidesteps for 1.4 s to a random side.
        _sidestepDir = _rng.Chance(0.5f) ? 1 : -1;
    }

    private SafeZone? DangerZoneAt(Vector3 p, float pad, out byte state)
    {
        state = 0;
        var zs = _b.Map?.SafeZones; if (zs == null || zs.Count == 0) return null;
        var states = _b.Match.SafeStates; bool have = _b.HasZone;
        var z = have ? _b.Zone : default;
        foreach (var s in zs)
        {
            // pad widens each zone for this test.
            if (MathX.Dist2D(p, s.Pos) > s.Radius + pad) continue;
            // A zone with no known state counts as state 0.
            byte st = states != null && s.Index < states.Length ? states[s.Index] : (byte)0;
            // With no ring, the distance is 0 and the radius is treated as unbounded.
            float dToRing = have ? MathX.Dist2D(s.Pos, new Vector3(z.CurCenter.X, 0, z.CurCenter.Y)) : 0f;
            if (BotTeamRules.SafeZoneLeaveNow(st, have && z.Shrinking, have ? z.CurRadius : float.MaxValue, dToRing, s.Radius))
            { state = st; return s; }
        }
        return null;
    }

    /// <summary>The nearest point just outside the zone, preferring dry land inside the ring and away from other danger zones.</summary>
    private Vector3 ZoneExit(SafeZone z, Vector3 from)
    {
        var best = from; float bestScore = float.MaxValue;
        for (int i = 0; i < 16; i++)
        {
            float a = i * MathF.Tau / 16;
            // Sixteen candidate points, 14 m past the edge.
            var q = z.Pos + new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * (z.Radius + 14f);
            q.Y = _b.Map.Height(q.X, q.Z);
            float score = MathX.Dist2D(q, from);
            if (_b.Map.WaterLevel(q.X, q.Z) > q.Y) score += 150f;
            // Penalties add to metres walked. Leaving the ring weighs like 400 m more, another
            // danger zone 300, water 150.
            if (!InsideZone(q)) score += 400f;
            if (DangerZoneAt(q, 0f, out _) != null) score += 300f;
            if (score < bestScore) { bestScore = score; best = q; }
        }
        return best;
    }
}

/*
 * Runs one bot's skull-recall errand as a state machine in Recall: the bot picks a dead mate,
 * walks to the mate's skull, loots it, carries it to a shop in a zone it can use and hands it in.
 * RecallStuck, a detour rule and a set of bad zones keep a stalled trip moving, and RecallGiveUp
 * ends it. EnemyTurret and TurretFight aim a belt gun at the nearest visible hostile turret.
 * MoveTo steers directly but switches to route walking once the bot stalls. OnLadder, FaceLadder
 * and ClimbOut find a ladder that leads upward, take hold of it and climb.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Bots;

/// <summary>
/// One bot's own brain: fetching a fallen mate's skull back to a shop, shooting enemy turrets,
/// walking long ways by route and climbing ladders.
/// </summary>
public sealed partial class BotBrain
{
    /// <summary>Craft picks counted by key.</summary>
    public static readonly ConcurrentDictionary<string, long> CraftedItems = new();
    /// <summary>Why each pick was made, counted per reason.</summary>
    public static readonly long[] CraftedWhy = new long[6];
    /// <summary>Kills, deaths and bots counted per tier.</summary>
    public static readonly long[] TierKills = new long[3], TierDeaths = new long[3], TierBots = new long[3];
    /// <summary>Edges this process has already shown to be unreachable → the game clock. Shared by every bot.</summary>
    public static readonly ConcurrentDictionary<uint, double> NoWayUp = new();
    /// <summary>The nodes no way was found to — node id → where it is, what it is, the height and distance it was tried from last, and how often it failed.</summary>
    public static readonly ConcurrentDictionary<uint, (Vector3 Pos, string Kind, float Dy, float From, int Fails)> NoWaySpots = new();
    /// <summary>Nodes no way was found to — node id → how often, and the game clock until which it is left alone.</summary>
    public static readonly ConcurrentDictionary<uint, (int Fails, double Until)> NoWayIn = new();

    /// <summary>
    /// Recall phases: Idle until RecallPick sets a mate, ToSkull while walking to the skull,
    /// Looting while its loot window is open, and ToShop while carrying the skull to a shop.
    /// </summary>
    private enum Rc : byte { Idle, ToSkull, Looting, ToShop }

    /// <summary>
    /// Returns true when the recall errand drives the bot this tick and false when something else
    /// should. Idle picks are tried at most every 1.5 s, and never under threat or within 6 s of
    /// the last one.
    /// </summary>
    private bool Recall(MoveState st, double now, bool threat)
    {
        if (!_b.HasZone) return false;
        if (_rc == Rc.Idle)
        {
            if (threat || now - _lastThreat < 6 || now < _nextRecallPick) return false;
            _nextRecallPick = now + 1.5;
            RecallPick(st, now);
            if (_rc == Rc.Idle) return false;
        }
        // A gap of more than 1.5 s since the last call means the errand was paused, so the 10 s
        // progress check restarts rather than counting the paused time as being stuck.
        if (now - _rcTick > 1.5)
        {
            _rcCheckAt = now + 10;
            _rcLastDist = float.MaxValue;
        }
        _rcTick = now;

        BotMate? mate = null;
        foreach (var m in _mates)
            if (m.Id == _rcMate) mate = m;
        // The errand ends once the mate is missing, alive again or no longer recallable. A mate
        // found alive while the bot is in ToShop and no longer holds the skull counts as one
        // recall, counted only once.
        if (!mate.HasValue || mate.Value.Alive || !mate.Value.Recallable)
        {
            if (mate.HasValue && mate.Value.Alive && _rc == Rc.ToShop && !_rcCounted && !HasSkull(_rcMate))
            {
                _rcCounted = true;
                Interlocked.Increment(ref Recalls);
            }
            _rc = Rc.Idle;
            return false;
        }
        if (RecallSeconds() <= 0f)
        {
            _rc = Rc.Idle;
            return false;
        }
        // Hard time limit measured from _rcSince: 420 s for a human mate and 200 s for a bot mate.
        if (now - _rcSince > (_rcHuman ? 420 : 200))
        {
            RecallGiveUp(now);
            return false;
        }
        // Another loot window replaced the skull's, so the bot goes back to finding the skull and
        // rescans at once, because _rcLook = 0.
        if (_rc == Rc.Looting && _b.LootEntity != _rcItem)
        {
            _rc = Rc.ToSkull;
            _rcLook = 0;
        }
        if (_rc == Rc.Looting) return RecallTake(now);

        if (_rc == Rc.ToSkull)
        {
            // The skull already in the inventory moves the errand straight to ToShop with fresh
            // progress tracking.
            if (HasSkull(_rcMate))
            {
                Interlocked.Increment(ref SkullsFetched);
                _rc = Rc.ToShop;
                _rcLastDist = float.MaxValue;
                _rcCheckAt = now + 10;
                _rcStuck = 0;
            }
            else
            {
                // The skull's entity and position are looked up again every 1.5 s, and the errand
                // is abandoned as soon as the skull can't be found.
                if (now >= _rcLook)
                {
                    _rcLook = now + 1.5;
                    if (!_b.FindSkull(_rcMate, _rcDead, out _rcItem, out _rcItemPos))
                    {
                        RecallGiveUp(now);
                        return false;
                    }
                }
                float dist = Vector3.Distance(st.Pos, _rcItemPos);
                // A skull in a danger zone is skipped if that zone reports level 2 or the skull is
                // more than 40 units away. At 40 or closer in a lower danger level the bot still
                // goes for it.
                if (DangerZoneAt(_rcItemPos, 0f, out byte danger) != null && (danger == 2 || dist > 40f))
                {
                    RecallGiveUp(now);
                    return false;
                }
                // Within 2.3 units the bot aims 0.3 above the skull and presses use every 0.7 s.
                // _rcUses is shared with RecallTake, so the 11th combined use gives up.
                if (dist < 2.3f)
                {
                    var to = _rcItemPos + new Vector3(0, 0.3f, 0) - _b.Eye;
                    float len = MathF.Max(0.01f, to.Length());
                    // Yaw of atan2(-x, -z) makes the view face along to, the same convention used
                    // everywhere in this class.
                    _yaw = MathF.Atan2(-to.X, -to.Z);
                    _pitch = MathF.Asin(MathX.Clamp(to.Y / len, -1f, 1f));
                    Doing = "taking the skull";
                    if (_b.LootEntity == _rcItem)
                    {
                        _rc = Rc.Looting;
                        _rcLootAt = now;
                        return RecallTake(now);
                    }
                    if (now >= _nextUse)
                    {
                        _nextUse = now + 0.7;
                        _b.Use(_rcItem);
                        if (++_rcUses > 10)
                        {
                            RecallGiveUp(now);
                            return false;
                        }
                    }
                    return true;
                }
                // Loot on the way is only considered while the skull is more than 6 units away, so
                // it can't pull the bot off a skull it is standing next to.
                if (dist > 6f && RecallLootOnWay(st, now, _rcItemPos)) return true;
                if (RecallStuck(now, dist)) return false;
                MoveTo(_rcItemPos, true, 1f, _rcSwim || st.Mode == MoveMode.Swim);
                _lastMz = _mz;
                Doing = "fetching a skull";
                return true;
            }
        }

        // In ToShop without the skull, a hand-in already attempted is given 2 s past its next
        // allowed attempt, so about 3 s, before the bot goes back to look for the skull.
        if (!HasSkull(_rcMate))
        {
            if (_rcTries > 0 && now < _rcHandAt + 2) return true;
            _rc = Rc.ToSkull;
            _rcLook = 0;
            return true;
        }
        var safe = _b.Match.SafeStates;
        // A zone whose safe state reads 2 is marked bad, and a bad or unset zone forces SelectShop
        // to choose a new shop, resetting the shop id and stuck tracking.
        if (_rcZone >= 0 && safe != null && _rcZone < safe.Length && safe[_rcZone] == 2)
            _rcBadZones.Add(_rcZone);
        if (_rcZone < 0 || _rcBadZones.Contains(_rcZone))
        {
            if (!SelectShop(st.Pos, out _rcShopPos, out _rcZone, out float _))
            {
                RecallGiveUp(now);
                return false;
            }
            _rcShop = 0;
            _rcStuck = 0;
            _rcLastDist = float.MaxValue;
        }
        float shopDist = Vector3.Distance(st.Pos, _rcShopPos);
        // Within 30 units the bot looks every 0.5 s for a real shop entity of the chosen zone's
        // team within 35 units, and aims at the nearest one instead of the zone position.
        if (_rcShop == 0 && shopDist < 30f && now >= _rcLook)
        {
            _rcLook = now + 0.5;
            _b.Entities(st.Pos, 35f, _ents);
            float best = float.MaxValue;
            foreach (var e in _ents)
            {
                if (e.Kind != EntKind.Shop || e.Team != _rcZone) continue;
                float d = Vector3.Distance(e.Pos, st.Pos);
                if (d < best)
                {
                    best = d;
                    _rcShop = e.Id;
                    _rcShopPos = e.Pos;
                }
            }
        }
        // Hand-in is only attempted at a known shop entity within 5.2 units, once per second. The
        // 7th attempt marks the zone bad and abandons the errand.
        if (_rcShop != 0 && shopDist < 5.2f)
        {
            var to = _rcShopPos - st.Pos;
            _yaw = MathF.Atan2(-to.X, -to.Z);
            _pitch = 0f;
            Doing = "handing in a skull";
            if (now >= _rcHandAt)
            {
                _rcHandAt = now + 1;
                _b.CallBack(_rcShop, _rcMate);
                if (++_rcTries > 6)
                {
                    _rcBadZones.Add(_rcZone);
                    RecallGiveUp(now);
                    return false;
                }
            }
            return true;
        }
        if (shopDist > 12f && RecallLootOnWay(st, now, _rcShopPos)) return true;
        // Route walking is used within 150 units, or within 350 once the bot has been stuck. No
        // way to the shop marks the zone bad, so the next tick selects another shop.
        if (shopDist < 150f || _rcStuck > 0 && shopDist < 350f)
        {
            bool walking = RouteWalk(st, _rcShopPos, 3f, now, _rcSwim, out Vector3 next, out bool noWay, 3, false);
            if (noWay)
            {
                _route = null;
                _rcBadZones.Add(_rcZone);
                return true;
            }
            if (walking)
            {
                MoveTo(next, true, 1.5f, _rcSwim || st.Mode == MoveMode.Swim);
                _lastMz = _mz;
                Doing = "carrying a skull to a shop";
                return true;
            }
            // While a route is still being computed the bot walks straight at the shop without
            // sprinting, and the progress check is pushed back so the wait doesn't count as being
            // stuck.
            if (_route != null && !_route.Done)
            {
                _rcCheckAt = now + 10;
                MoveTo(_rcShopPos, false, 2f);
                _lastMz = _mz;
                Doing = "carrying a skull to a shop";
                return true;
            }
        }
        // During a detour progress checks are suspended. In ToShop RecallStuck never gives up, so
        // five failed checks only mark the zone bad and trigger a new shop choice.
        if (now < _rcDetourUntil)
        {
            _rcCheckAt = now + 10;
            _rcLastDist = float.MaxValue;
        }
        else
        {
            if (RecallStuck(now, shopDist))
            {
                if (_rc == Rc.Idle) return false;
                _rcBadZones.Add(_rcZone);
                _rcDetourUntil = 0;
                return true;
            }
            // A new detour starts only 6 s after the last one ended. It goes sideways by 30 + 20 ×
            // stuck plus 15 ahead, switching sides with the parity of stuck. For example stuck = 1
            // goes 50 right and stuck = 2 goes 70 left, each for 14 s.
            if (_rcStuck > 0 && now - _rcDetourUntil > 6)
            {
                var ahead = _rcShopPos - st.Pos;
                ahead.Y = 0f;
                ahead /= MathF.Max(1f, ahead.Length());
                var side = new Vector3(-ahead.Z, 0f, ahead.X) * ((_rcStuck & 1) == 0 ? -1f : 1f);
                _rcDetour = st.Pos + side * (30f + 20f * _rcStuck) + ahead * 15f;
                _rcDetourUntil = now + 14;
            }
        }
        MoveTo(now < _rcDetourUntil ? _rcDetour : _rcShopPos, true, 2f, _rcSwim || st.Mode == MoveMode.Swim);
        _lastMz = _mz;
        Doing = "carrying a skull to a shop";
        return true;
    }

    /// <summary>
    /// Checks progress every 10 s. Closing the distance by less than 3 units in that time, for
    /// example from 80 to 78.5, counts as stuck and allows swimming for the rest of the errand. The
    /// fifth stuck check in a row resets the count and returns true, and gives up unless the errand
    /// is in ToShop.
    /// </summary>
    private bool RecallStuck(double now, float dist)
    {
        if (now < _rcCheckAt) return false;
        _rcCheckAt = now + 10;
        if (_rcLastDist - dist < 3f)
        {
            _rcStuck++;
            _rcSwim = true;
            if (_rcStuck >= 5)
            {
                _rcStuck = 0;
                if (_rc != Rc.ToShop) RecallGiveUp(now);
                return true;
            }
        }
        else
        {
            _rcStuck = 0;
        }
        _rcLastDist = dist;
        return false;
    }

    /// <summary>
    /// Moves the mate's skull out of the open loot window: the last slot holding item def 700 whose
    /// Ammo equals the mate id. One attempt is made every 0.5 s, and a full main inventory drops
    /// the worst item first.
    /// </summary>
    private bool RecallTake(double now)
    {
        var loot = _b.Loot;
        int slot = -1;
        for (int i = 0; i < loot.Length; i++)
        {
            var it = loot[i];
            if (it != null && it.DefId == 700 && it.Ammo == _rcMate) slot = i;
        }
        Doing = "taking the skull";
        // The skull already held closes the window and moves on to ToShop. With no matching slot
        // the bot waits 2.5 s after the window opened, then gives up.
        if (HasSkull(_rcMate))
        {
            _b.CloseLoot();
            _rc = Rc.ToShop;
            _rcStuck = 0;
            _rcLastDist = float.MaxValue;
            _rcCheckAt = now + 10;
            Interlocked.Increment(ref SkullsFetched);
            return true;
        }
        if (slot < 0)
        {
            if (now - _rcLootAt > 2.5)
            {
                _b.CloseLoot();
                RecallGiveUp(now);
                return false;
            }
            return true;
        }
        if (now >= _nextUse)
        {
            _nextUse = now + 0.5;
            _rcUses++;
            if (FreeMainSlots() == 0) DropWorst(0.5f);
            else _b.MoveItem(ContainerId.Loot, slot, ContainerId.Main, 255, 1);
            // The shared use counter gives up on the 13th combined use.
            if (_rcUses > 12)
            {
                _b.CloseLoot();
                RecallGiveUp(now);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Rescans every 0.5 s for the nearest live hostile deployable of def 735 within 34 units that
    /// the bot can see at its muzzle, lowered by 0.3. Between scans it returns the stored id's
    /// entity, or null when none was found.
    /// </summary>
    private NetEntity? EnemyTurret(double now)
    {
        if (now >= _turretScanAt)
        {
            _turretScanAt = now + 0.5;
            _turret = 0;
            _turretScan.Clear();
            _b.Entities(_b.Self.Pos, 34f, _turretScan);
            float best = float.MaxValue;
            int team = _b.Team;
            foreach (var e in _turretScan)
            {
                if (e.Kind != EntKind.Deployable || e.Def != 735 || e.Team == team || e.Health <= 0f) continue;
                float d = Vector3.Distance(e.Pos, _b.Self.Pos);
                if (d < best && _b.World != null
                    && _b.World.LineOfSight(_b.Eye, AutoTurretRules.Muzzle(e.Pos) - new Vector3(0, 0.3f, 0), e.Id))
                {
                    best = d;
                    _turret = e.Id;
                }
            }
        }
        return _turret == 0 ? null : _b.Entity(_turret);
    }

    /// <summary>
    /// Fights a turret only when it is no farther than the nearest enemy. The gun is the
    /// highest-scoring unbroken belt gun among the six slots that has loaded or carried ammo, and a
    /// score of 0 or less picks nothing.
    /// </summary>
    private bool TurretFight(MoveState st, double now, float enemyDist)
    {
        var turret = EnemyTurret(now);
        if (turret == null) return false;
        float dist = Vector3.Distance(turret.Pos, st.Pos);
        if (enemyDist < dist) return false;
        int bestSlot = -1;
        float bestScore = 0f;
        for (int s = 0; s < 6; s++)
        {
            var it = Belt(s);
            var w = it?.Weapon;
            if (w == null || w.Kind != WeaponKind.Gun || Durability.Broken(it)
                || it.Ammo + Count(ItemDefs.AmmoItem(w.Ammo)) <= 0) continue;
            float score = WeaponScore(it, dist);
            if (score > bestScore)
            {
                bestScore = score;
                bestSlot = s;
            }
        }
        if (bestSlot < 0) return false;
        _slot = (byte)bestSlot;
        var gun = Belt(_slot);
        var to = turret.Pos + new Vector3(0, 0.6f, 0) - _b.Eye;
        float len = MathF.Max(0.01f, to.Length());
        _yaw = MathF.Atan2(-to.X, -to.Z);
        _pitch = MathF.Asin(MathX.Clamp(to.Y / len, -1f, 1f));
        // An empty magazine only reloads. Otherwise an automatic gun fires every tick and any
        // other fires on about half the ticks, never with a mate in the line of fire. The bot
        // stands still while shooting.
        if (gun.Ammo <= 0)
        {
            _btn |= Buttons.Reload;
        }
        else
        {
            _fire = (gun.Weapon.Automatic || _rng.Next() < 0.5f) && !MateInLine(_b.Eye, to / len, len, out float _);
            _aimShot = 1;
            _btn |= Buttons.Aim;
        }
        _mz = 0;
        _lastMz = 0;
        Doing = "shooting a turret";
        return true;
    }

    /// <summary>
    /// Steers straight at p until a walking bot more than 6 units away in 2D stalls. Being stuck
    /// twice, or once after a failed or partial nav result, switches to route walking toward the
    /// goal once 1 s has passed since the goal was set.
    /// </summary>
    private void MoveTo(Vector3 p, bool sprint = true, float stopAt = 0.4f, bool allowWater = false, bool floor = false)
    {
        MoveState st = _b.Self;
        double now = _b.Clock;
        bool onRoute = _route != null && _route.Done && _route.Found && _routeNext < _route.Points.Count
            && MathX.Dist2D(p, _route.Points[_routeNext]) < 0.1f;
        if (!onRoute && st.Mode == MoveMode.Walk && MathX.Dist2D(p, st.Pos) > 6f)
        {
            // A goal that moves more than 30 units counts as a new goal and re-arms the 1 s delay.
            // A NaN goal means none has been set yet.
            if (float.IsNaN(_autoGoal.X) || MathX.Dist2D(p, _autoGoal) > 30f)
            {
                _autoGoal = p;
                _autoRoute = false;
                _autoArm = now + 1;
            }
            if (!_autoRoute && now > _autoArm
                && (_stuck >= 2 || _stuck >= 1 && (_nav.LastFailed || _nav.LastPartial)))
            {
                _autoRoute = true;
                _autoGoal = p;
                _route = null;
            }
            if (_autoRoute)
            {
                if (RouteWalk(st, _autoGoal, 2f, now, allowWater, out Vector3 next, out bool noWay, 3, floor))
                {
                    MoveDirect(next, sprint, 1.5f, allowWater, floor);
                    return;
                }
                // No route found suspends automatic routing for 25 s, and a route walked to its
                // end re-arms it after 2 s.
                if (noWay)
                {
                    _autoRoute = false;
                    _autoArm = now + 25;
                    _route = null;
                }
                else if (_route != null && _route.Done && _route.Found && _routeNext >= _route.Points.Count)
                {
                    _autoRoute = false;
                    _autoArm = now + 2;
                }
            }
        }
        else if (onRoute)
        {
            _autoRoute = false;
        }
        MoveDirect(p, sprint, stopAt, allowWater, floor);
    }

    /// <summary>
    /// More than 2.5 units below the map's terrain height at the bot's position counts as
    /// underground.
    /// </summary>
    private bool Underground(MoveState st) => _b.Map.Height(st.Pos.X, st.Pos.Z) - st.Pos.Y > 2.5f;

    /// <summary>
    /// While climbing, the bot faces the ladder it touches, if any, and holds forward input at 127
    /// with no strafe.
    /// </summary>
    private bool OnLadder(MoveState st)
    {
        if (!st.Climbing) return false;
        int ladder = _b.World.LadderAt(st.Pos, 0.35f, 1.8f);
        if (ladder >= 0) FaceLadder(st, _b.World.Ladder(ladder));
        _mz = 127;
        _mx = 0;
        _lastMz = _mz;
        _navMoved = true;
        Doing = "climbing a ladder";
        return true;
    }

    /// <summary>
    /// The ladder's thinner horizontal axis is taken as its facing direction and flipped to point
    /// from the bot toward the ladder's centre. Pitch 0.5 tilts the view upward.
    /// </summary>
    private void FaceLadder(MoveState st, Box lb)
    {
        var face = lb.Half.X <= lb.Half.Z ? lb.DirToWorld(Vector3.UnitX) : lb.DirToWorld(Vector3.UnitZ);
        var to = lb.Center - st.Pos;
        to.Y = 0f;
        if (Vector3.Dot(to, face) < 0f) face = -face;
        _yaw = MathF.Atan2(-face.X, -face.Z);
        _pitch = 0.5f;
    }

    /// <summary>
    /// Returns true while it is leading a walking bot to a ladder that goes up from its current
    /// height.
    /// </summary>
    private bool ClimbOut(MoveState st, double now)
    {
        var world = _b.World;
        if (st.Mode != MoveMode.Walk || world.Ladders.Count == 0) return false;
        // The chosen ladder is dropped if it no longer leads up or its index is out of range.
        // After the 45 s limit it is also skipped for 90 s.
        if (_ladder >= 0
            && (now > _ladderUntil || _ladder >= world.Ladders.Count
                || !BotWayRules.LadderLeadsUp(world.Ladder(_ladder).Bottom, world.Ladder(_ladder).Top, st.Pos.Y)))
        {
            if (now > _ladderUntil) _ladderSkip[_ladder] = now + 90;
            _ladder = -1;
        }
        if (_ladder < 0)
        {
            if (now < _ladderNext) return false;
            _ladderNext = now + 3;
            // The search runs every 3 s. 3600 is the squared 2D limit, so only ladders within 60
            // units are chosen, the nearest one that leads up and isn't being skipped.
            float best = 3600f;
            for (int i = 0; i < world.Ladders.Count; i++)
            {
                Box lb = world.Ladder(i);
                float dx = lb.Center.X - st.Pos.X;
                float dz = lb.Center.Z - st.Pos.Z;
                float d2 = dx * dx + dz * dz;
                if (d2 >= best || !BotWayRules.LadderLeadsUp(lb.Bottom, lb.Top, st.Pos.Y)) continue;
                if (_ladderSkip.TryGetValue(i, out double until) && now < until) continue;
                best = d2;
                _ladder = i;
            }
            if (_ladder < 0) return false;
            _ladderUntil = now + 45;
        }
        Box ladder = world.Ladder(_ladder);
        // Standing at the chosen ladder, the bot stops and faces it. It presses use on alternating
        // 1/30 s frames while ViewOn(12f) holds.
        if (world.LadderAt(st.Pos, 0.35f, 1.8f) == _ladder)
        {
            FaceLadder(st, ladder);
            _mz = 0;
            _mx = 0;
            _navMoved = true;
            if (ViewOn(12f) && ((int)(now * 30) & 1) == 0) _btn |= Buttons.Use;
            Doing = "taking hold of a ladder";
            return true;
        }
        // Walks to the ladder's centre without sprinting, at the ladder's bottom or the bot's own
        // height, whichever is higher, and stops within 0.15.
        MoveTo(new Vector3(ladder.Center.X, MathF.Max(ladder.Bottom, st.Pos.Y), ladder.Center.Z), false, 0.15f);
        _lastMz = _mz;
        Doing = "going to a ladder";
        return true;
    }
}

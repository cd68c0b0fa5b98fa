/*
 * Team behaviour for a bot: keeping clear of safe zones, following the nearest human team-mate,
 * sharing vehicles, reviving downed mates and choosing which dead mate to recall. Leader picks the
 * human; Spot and GoodSpot choose a free place around it, and FollowLeader and StayNear steer
 * toward that place. Behaviours such as FollowLeader, StayNear, BoardVehicle and FallFollow return
 * true after they have steered the bot or set buttons and written Doing. State lives in fields
 * shared across ticks: the flee target, spread slot and spot, boarding timers and skip tables, and
 * the _rc recall fields that RecallPick fills and RecallGiveUp clears. The _spreadScratch list is
 * the output buffer for GroundHeight and Query, so its contents only hold until the next call that
 * fills it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;
using DorviTec.Zone;

namespace DorviTec.Bots;

public sealed partial class BotBrain
{
    // --- safe zones ---------------------------------------------------

    /// <summary>The point itself, or, when it lies in a safe zone, a point
    /// just outside that zone on this bot's side of it.</summary>
    private Vector3 SafeTarget(Vector3 p)
    {
        // A margin of 6 is passed here, so points near a zone's edge are also moved out.
        SafeZone zone = DangerZoneAt(p, 6f, out _);
        if (zone == null) return p;
        Vector3 away = _b.Self.Pos - zone.Pos;
        away.Y = 0f;
        float len = away.Length();
        // A bot within 1 m of the centre horizontally has no usable direction, so +X is used
        // instead of dividing by a near-zero length.
        away = len > 1f ? away / len : Vector3.UnitX;
        // Places the target 12 m beyond the rim; for a zone of radius 20 the point is 32 m from
        // its centre, then dropped onto the terrain height.
        Vector3 target = zone.Pos + away * (zone.Radius + 12f);
        target.Y = _b.Map.Height(target.X, target.Z);
        return target;
    }

    private bool FleeNeeded(MoveState st, double now)
    {
        // The margin widens from 2 to 8 once fleeing has begun, so a bot that started leaving
        // keeps going until it is clear by the wider margin instead of flickering at the edge.
        SafeZone zone = DangerZoneAt(st.Pos, _fleeing ? 8f : 2f, out byte kind);
        if (zone == null)
        {
            // Clearing the flag lets the next FleeZone choose a fresh exit.
            _fleeing = false;
            return false;
        }
        // A recall on its way to this zone's shop is allowed in.
        if (kind == 1 && _rc == Rc.ToShop && _rcZone == zone.Index
            && Vector3.Distance(st.Pos, _rcShopPos) < 35f)
            return false;
        // Kind 1 zones let only a recall heading for this zone's own shop pass, and only within 35
        // m of that shop; every other case flees.
        return true;
    }

    private void FleeZone(MoveState st, double now)
    {
        SafeZone zone = DangerZoneAt(st.Pos, 8f, out _);
        if (zone == null) return;
        if (!_fleeing)
        {
            // The exit is fixed once per flee and the old route is dropped, so RouteWalk plans
            // toward the new target.
            _fleeing = true;
            _fleeTo = ZoneExit(zone, st.Pos);
            _route = null;
            Interlocked.Increment(ref ZoneFlees);
        }
        // A usable waypoint is followed; otherwise the bot heads straight for the exit, and a
        // failed route is discarded so it is planned again.
        if (RouteWalk(st, _fleeTo, 6f, now, true, out Vector3 next, out bool failed, 3, false) && !failed)
        {
            MoveTo(next, true, 1.5f, true, false);
        }
        else
        {
            if (failed) _route = null;
            MoveTo(_fleeTo, true, 2f, true, false);
        }
        _lastMz = _mz;
        Doing = "leaving the safe zone";
    }

    // --- following the team -------------------------------------------

    /// <summary>The nearest living human team-mate that is on the map (not
    /// in the plane, not downed), when the mode has bots follow humans.</summary>
    private bool Leader(out BotMate leader)
    {
        leader = default;
        // Outside modes where bots follow humans there is never a leader.
        if (!BotTeamRules.FollowsHumans(_b.Match.Mode)) return false;
        float best = float.MaxValue;
        Vector3 me = _b.Self.Pos;
        foreach (BotMate m in _mates)
        {
            // Only humans whose position is known can lead; bots never do.
            if (!m.Human || !m.Alive || !m.PosKnown) continue;
            // Mates still in the plane or downed are excluded, so the leader is someone actually
            // on the ground.
            if (m.Mode == MoveMode.InPlane || m.Mode == MoveMode.Downed) continue;
            // Distance is horizontal only, so a human on a higher floor right above still counts
            // as near.
            float d = MathX.Dist2D(m.Pos, me);
            if (d < best)
            {
                best = d;
                leader = m;
            }
        }
        // best stays at MaxValue only when no mate qualified.
        return best < float.MaxValue;
    }

    private bool HumanInPlay(out BotMate human)
    {
        human = default;
        if (!BotTeamRules.FollowsHumans(_b.Match.Mode)) return false;
        // Unlike Leader, the first matching human is returned in any mode, including in the plane
        // or downed.
        foreach (BotMate m in _mates)
        {
            if (m.Human && m.Alive && m.PosKnown)
            {
                human = m;
                return true;
            }
        }
        return false;
    }

    /// <summary>In the plane: stay while the human does, jump a moment after.</summary>
    private bool PlaneFollow(double now)
    {
        if (!HumanInPlay(out BotMate human))
        {
            // Resetting to -1 makes the next human jump roll a new delay.
            _humanJumpAt = -1d;
            return false;
        }
        if (human.Mode == MoveMode.InPlane)
        {
            Doing = "plane (waiting for the team)";
            return true;
        }
        // The jump waits 0.3 to 1.3 s after the human leaves the plane, so bots do not all leave
        // on the same tick.
        if (_humanJumpAt < 0d) _humanJumpAt = now + _rng.Range(0.3f, 1.3f);
        // Jump is pressed only in even tenths of a second, so the button toggles every 0.1 s
        // instead of being held.
        if (now >= _humanJumpAt && ((int)(now * 10d) & 1) == 0) _btn |= Buttons.Jump;
        Doing = "plane (the team jumped)";
        return true;
    }

    private bool FallFollow(MoveState st)
    {
        // Only follows once the human has left the plane; FallTo steers toward the human's current
        // position.
        if (!HumanInPlay(out BotMate human) || human.Mode == MoveMode.InPlane) return false;
        FallTo(st, human.Pos);
        Doing = "falling after the team";
        return true;
    }

    /// <summary>This bot's place around the leader. The offset is reshuffled
    /// every 30 s or when the team's bots change; the spot itself is picked
    /// again every few seconds, or as soon as it stops being usable.</summary>
    private Vector3 Spot(BotMate leader, double now)
    {
        // The slot is the number of living team bots with a lower id, and the count includes this
        // bot; with bots 3, 5 and 9, bot 5 gets slot 1 of 3.
        int slot = 0;
        int count = 1;
        foreach (BotMate m in _mates)
        {
            if (!m.Human && m.Alive)
            {
                count++;
                if (m.Id < _b.MyId) slot++;
            }
        }
        // The round number changes every 30 s, which with a changed slot or count gives a new base
        // offset.
        int round = (int)(now / 30d);
        if (round != _spreadRound || slot != _spreadSlot || count != _spreadCount)
        {
            _spreadRound = round;
            _spreadSlot = slot;
            _spreadCount = count;
            _spreadBase = BotTeamRules.SpreadOffset(slot, count, round);
            // Zeroing the timer forces a new spot below.
            _spotUntil = 0d;
        }
        Vector3 home = leader.Pos + _spreadBase;
        if (now >= _spotUntil || !GoodSpot(_spot, leader.Pos))
        {
            // The chosen spot is kept for a random 4 to 9 s unless GoodSpot rejects it first.
            _spotUntil = now + _rng.Range(4f, 9f);
            Vector3 pick = home;
            bool found = false;
            // Up to six tries: each adds a random offset of up to 6 m and pulls the base offset
            // 12% further toward the leader, giving scales of 1, 0.88, 0.76, 0.64, 0.52 and 0.40.
            for (int i = 0; i < 6 && !found; i++)
            {
                float angle = _rng.Next() * MathF.Tau;
                float radius = _rng.Range(0f, 6f);
                float pull = 1f - i * 0.12f;
                Vector3 candidate = leader.Pos + _spreadBase * pull
                    + new Vector3(MathF.Cos(angle) * radius, 0f, MathF.Sin(angle) * radius);
                if (GoodSpot(candidate, leader.Pos))
                {
                    pick = candidate;
                    found = true;
                }
            }
            // If no jittered point passed, the unjittered home point is tried.
            if (!found && GoodSpot(home, leader.Pos))
            {
                pick = home;
                found = true;
            }
            if (found)
            {
                _spot = pick;
            }
            else
            {
                // As a last resort, 8 m from the leader on this bot's side; if the bot is within 1
                // m of the leader, home is used.
                Vector3 back = _b.Self.Pos - leader.Pos;
                back.Y = 0f;
                float len = back.Length();
                _spot = len > 1f ? leader.Pos + back / len * 8f : home;
            }
        }
        return _spot;
    }

    /// <summary>Dry, not on top of the human, inside the zone, on ground near
    /// the human's height, room to stand, and away from doors.</summary>
    private bool GoodSpot(Vector3 p, Vector3 human)
    {
        GameMap map = _b.Map;
        ColliderWorld world = _b.World;
        // Ground is treated as wet when the water level lies above 10 cm under the terrain height.
        float ground = map.Height(p.X, p.Z);
        if (map.WaterLevel(p.X, p.Z) > ground - 0.1f) return false;
        // Spots within 6.5 m of the human are rejected so bots do not crowd it.
        if (MathX.Dist2D(p, human) < 6.5f) return false;
        if (!InsideZone(p)) return false;
        // The floor is searched downward from 6 m above the human, so a roof or upper storey over
        // the spot can count as its floor.
        float floor = world.GroundHeight(p.X, p.Z, 0.4f, human.Y + 6f, _spreadScratch);
        // Spots more than 10 m above or below the human are rejected.
        if (MathF.Abs(floor - human.Y) > 10f) return false;
        Vector3 stand = new Vector3(p.X, floor, p.Z);
        if (PlayerMovement.StandingBlocked(world, stand)) return false;
        // Door checks run last, after the cheaper tests have passed.
        return !NearDoor(p, 1.8f);
    }

    private bool NearDoor(Vector3 p, float r)
    {
        // Fills the shared scratch list with boxes within r of p in X and Z.
        _b.World.Query(p.X - r, p.Z - r, p.X + r, p.Z + r, _spreadScratch);
        foreach (Box box in _spreadScratch)
        {
            // A door counts only if it overlaps in height: below its top plus 1 m and with p.Y
            // plus OtherFloor above its bottom.
            if ((box.Layer & ColLayer.Door) != 0 && p.Y < box.Top + 1f && p.Y + OtherFloor > box.Bottom)
                return true;
        }
        return false;
    }

    /// <summary>The nearest team-mate bot on foot within 2.5 m, and the
    /// direction away from it.</summary>
    private bool MateTooClose(MoveState st, out Vector3 away)
    {
        away = default;
        float nearest = 2.5f;
        bool found = false;
        foreach (BotPlayer p in _players)
        {
            // Only team-mates walking or swimming are considered; riders, fallers and downed
            // players are not.
            if (!p.Mate || !(p.Mode is MoveMode.Walk or MoveMode.Swim)) continue;
            bool human = false;
            foreach (BotMate m in _mates)
            {
                // Mates are looked up in _mates to tell humans from bots; players not found there
                // are treated as bots.
                if (m.Id == p.Id) human = m.Human;
            }
            // Humans are never moved away from, only bots, since GoodSpot already keeps distance
            // from the human.
            if (human) continue;
            Vector3 off = st.Pos - p.Pos;
            off.Y = 0f;
            float dist = off.Length();
            if (dist < nearest)
            {
                nearest = dist;
                // When two bots overlap almost exactly, the direction comes from this bot's own id
                // used as an angle, so the two pick different directions.
                away = dist > 0.1f
                    ? off / dist
                    : new Vector3(MathF.Cos(_b.MyId), 0f, MathF.Sin(_b.MyId));
                found = true;
            }
        }
        return found;
    }

    private bool InsideZone(Vector3 p)
    {
        // With no play zone every point counts as inside.
        if (!_b.HasZone) return true;
        ZoneState zone = _b.Zone;
        // The zone centre is 2D, with its Y standing for world Z; the 0.93 factor keeps a margin,
        // so a radius of 100 accepts points under 93 m.
        return MathX.Dist2D(p, new Vector3(zone.CurCenter.X, 0f, zone.CurCenter.Y)) < zone.CurRadius * 0.93f;
    }

    /// <summary>Runs to the leader once it is too far off, and gives up for a
    /// while when no progress is being made.</summary>
    private bool FollowLeader(MoveState st, double now)
    {
        // Pauses after repeated failure and OffLeash both stop following and clear catching-up.
        if (!Leader(out BotMate leader) || now < _followPauseUntil || OffLeash(now))
        {
            _catchingUp = false;
            return false;
        }
        float dist = MathX.Dist2D(st.Pos, leader.Pos);
        bool driving = leader.Mode == MoveMode.Driving;
        // Catching up starts beyond 40 m, or 22 m when the leader drives, and only stops under 16
        // m; between these the previous state holds.
        if (dist > (driving ? 22f : 40f))
            _catchingUp = true;
        else if (dist < 16f)
            _catchingUp = false;
        if (!_catchingUp || !InsideZone(leader.Pos))
        {
            _catchingUp = false;
            return false;
        }
        Vector3 spot = Spot(leader, now);
        // Once within 6 m of the spot, catching up ends and StayNear can take over.
        if (MathX.Dist2D(st.Pos, spot) < 6f)
        {
            _catchingUp = false;
            return false;
        }
        // Within 70 m of a leader on foot, looting is tried first; _followLastD is reset so the
        // detour does not count as lost progress.
        if (!driving && dist < 70f && LootGoal(st, now))
        {
            _followLastD = float.MaxValue;
            return true;
        }
        // A leader standing inside a safe zone is waited for at a point outside it, and the
        // progress counters are cleared.
        if (DangerZoneAt(leader.Pos, 6f, out _) != null)
        {
            _followNoProg = 0;
            _followLastD = float.MaxValue;
            MoveTo(SafeTarget(leader.Pos), true, 3f, st.Mode == MoveMode.Swim, false);
            _lastMz = _mz;
            Doing = "waiting outside the safe zone";
            return true;
        }
        // Progress is checked every 5 s: closing less than 2.5 m is a strike. The first check
        // after a reset compares against MaxValue, so it never strikes.
        if (now >= _followCheckAt)
        {
            _followCheckAt = now + 5d;
            if (_followLastD - dist < 2.5f)
                _followNoProg++;
            else
                _followNoProg = 0;
            _followLastD = dist;
            // Two strikes allow water for 25 s and switch to route walking; with distances 80, 79
            // and 78 m at three checks, the count reaches 2.
            if (_followNoProg >= 2) _followWaterUntil = now + 25d;
            // Five strikes pause following for 15 s and clear the wander timer.
            if (_followNoProg >= 5)
            {
                _followPauseUntil = now + 15d;
                _followNoProg = 0;
                _catchingUp = false;
                _wanderUntil = 0d;
                return false;
            }
        }
        Vector3 target = SafeTarget(spot);
        // Route walking goes to the leader's own position, not the spot, and is used only within
        // 150 m.
        if (_followNoProg >= 2 && dist < 150f)
        {
            if (RouteWalk(st, leader.Pos, 12f, now, now < _followWaterUntil, out Vector3 next, out bool failed, 3, false))
            {
                MoveTo(next, true, 1.5f, now < _followWaterUntil, false);
                _lastMz = _mz;
                Doing = "catching up with the team";
                return true;
            }
            // A failed route also pauses following for 15 s.
            if (failed)
            {
                _route = null;
                _followPauseUntil = now + 15d;
                _followNoProg = 0;
                _catchingUp = false;
                return false;
            }
        }
        // The plain move aims at the spot moved out of any safe zone; water is allowed while the
        // window is open or while already swimming.
        MoveTo(target, true, 2.5f, now < _followWaterUntil || st.Mode == MoveMode.Swim, false);
        _lastMz = _mz;
        Doing = driving ? "catching up with the vehicle" : "catching up with the team";
        return true;
    }

    /// <summary>Close to the leader: keep its own spot and make room for mates.</summary>
    private bool StayNear(MoveState st, double now)
    {
        if (!Leader(out BotMate leader) || now < _followPauseUntil || OffLeash(now)) return false;
        float dist = MathX.Dist2D(st.Pos, leader.Pos);
        // Making room for a bot mate comes before keeping the spot: the bot steps 6 m away.
        if (MateTooClose(st, out Vector3 away))
        {
            MoveTo(st.Pos + away * 6f, false, 1f, false, false);
            _lastMz = _mz;
            Doing = "giving a team mate room";
            return true;
        }
        // Standing by a door forces Spot to choose a new place.
        if (NearDoor(st.Pos, 1.6f)) _spotUntil = 0d;
        Vector3 spot = SafeTarget(Spot(leader, now));
        float toSpot = MathX.Dist2D(st.Pos, spot);
        // Within 2.5 m of the spot the bot stays put; the second MoveTo flag is set only when the
        // leader is over 26 m away.
        if (toSpot > 2.5f)
        {
            MoveTo(spot, dist > 26f, 2f, false, false);
            _lastMz = _mz;
        }
        Doing = $"with the team ({dist:F0} m from the human, {toSpot:F0} m to its place)";
        return true;
    }

    // --- vehicles -----------------------------------------------------

    /// <summary>Gets into the leader's vehicle while it is slow enough, and
    /// gives a vehicle up for a while when boarding takes too long.</summary>
    private bool BoardVehicle(MoveState st, double now)
    {
        // Only a walking bot whose leader is in a vehicle tries to board.
        if (!Leader(out BotMate leader) || leader.Vehicle == 0u || st.Mode != MoveMode.Walk) return false;
        // Enemy, stuck or flying vehicles, and ones moving faster than 4.5 in either direction,
        // are not boarded.
        if (!_b.Vehicle(leader.Vehicle, out BotVehicle vehicle) || vehicle.Enemy || vehicle.Stuck
            || MathF.Abs(vehicle.Speed) > 4.5f || vehicle.Flying)
            return false;
        // A ground or animal vehicle with no driver can be boarded to drive even with no free
        // seat.
        bool canDrive = vehicle.Driver == 0
            && VehicleDefs.Get(vehicle.Type).Class is VehicleClass.Ground or VehicleClass.Animal;
        if (vehicle.FreeSeats <= 0 && !canDrive) return false;
        // A vehicle stopped for over 20 s is only worth boarding if this bot could drive it.
        if (vehicle.StoppedFor > 20d && !canDrive) return false;
        if (_boardSkip.TryGetValue(vehicle.Id, out double skipUntil) && skipUntil > now) return false;
        VehicleDef def = VehicleDefs.Get(vehicle.Type);
        float dist = VehicleDefs.DistanceTo(vehicle.Pos, vehicle.Yaw, def, st.Pos);
        float reach = def.Radius + 2f;
        if (dist > 32f) return false;
        // A boat that BoatReachable rejects is skipped for 6 s.
        if (def.Class == VehicleClass.Water && !BotTeamRules.BoatReachable(_b.Map, st.Pos, vehicle.Pos, reach))
        {
            _boardSkip[vehicle.Id] = now + 6d;
            return false;
        }
        // The boarding timer restarts whenever the target vehicle changes.
        if (_boardFor != vehicle.Id)
        {
            _boardFor = vehicle.Id;
            _boardSince = now;
        }
        // After 18 s without getting in, that vehicle is skipped for 20 s.
        if (now - _boardSince > 18d)
        {
            _boardSkip[vehicle.Id] = now + 20d;
            _boardFor = 0u;
            return false;
        }
        if (dist <= reach)
        {
            Vector3 to = vehicle.Pos - st.Pos;
            // Faces the vehicle using the same yaw convention as RideFight and Revive.
            _yaw = MathF.Atan2(-to.X, -to.Z);
            _pitch = 0f;
            // Use is sent at most every 0.6 s, with the vehicle id combined with UseVehicleRef.
            if (now >= _boardNext)
            {
                _boardNext = now + 0.6;
                _b.Use(UseVehicleRef | vehicle.Id);
            }
            Doing = "boarding";
            return true;
        }
        // The stop distance is 0.6 m inside reach, so the bot ends within boarding range.
        MoveTo(vehicle.Pos, true, reach - 0.6f, false, false);
        _lastMz = _mz;
        Doing = "running to the vehicle";
        return true;
    }

    /// <summary>In a vehicle: drive it if it is ours to drive, shoot from the
    /// seat, and get off once the leader is gone or the vehicle has stood still
    /// too long.</summary>
    private void RideWithTeam(MoveState st, double now)
    {
        Doing = "riding";
        if (!_b.Riding(out BotVehicle vehicle)) return;
        // Clearing _boardFor restarts BoardVehicle's 18 s timer next time.
        _boardFor = 0u;
        bool withLeader = Leader(out BotMate leader) && leader.Vehicle == vehicle.Id;
        // Only drives when it holds the driver seat of the leader's vehicle and Drive reports
        // handling it.
        if (withLeader && vehicle.Driver == _b.MyId && Drive(st, vehicle, now))
        {
            _boardOffAt = -1d;
            return;
        }
        RideFight(st, now);
        // Stays aboard with the leader unless the vehicle has stood for over 18 s plus MyId mod 7;
        // bot 10 waits 21 s, so bots leave at different times.
        if (withLeader && !(vehicle.StoppedFor > 18f + _b.MyId % 7))
        {
            _boardOffAt = -1d;
            return;
        }
        // A flying vehicle without the leader is not left.
        if (vehicle.Flying && !withLeader) return;
        if (_boardOffAt < 0d)
        {
            // Leaving is delayed a random 0.3 to 1.6 s after the decision.
            _boardOffAt = now + _rng.Range(0.3f, 1.6f);
            return;
        }
        if (now >= _boardOffAt && now >= _boardNext)
        {
            _boardNext = now + 0.8;
            _btn |= Buttons.Use;
            // Leaving the leader's vehicle blocks re-boarding it for 25 s, so BoardVehicle does
            // not put the bot straight back in.
            if (withLeader) _boardSkip[vehicle.Id] = now + 25d;
        }
    }

    private void RideFight(MoveState st, double now)
    {
        // Scans at most every 0.2 s.
        if (now >= _nextScan)
        {
            _nextScan = now + 0.2;
            Scan(st, now);
        }
        // A target unseen for 0.6 s stops fire; after 3 s it is dropped.
        if (_target == 0 || now - _targetSeenAt > 0.6)
        {
            _fire = false;
            if (now - _targetSeenAt > 3d) _target = 0;
            return;
        }
        BotPlayer? found = Player(_target);
        if (!found.HasValue) return;
        BotPlayer target = found.Value;
        int slot = BestWeaponSlot(Vector3.Distance(target.Pos, st.Pos));
        // A negative slot from BestWeaponSlot keeps the current one.
        if (slot >= 0) _slot = (byte)slot;
        Item item = Belt(_slot);
        WeaponDef weapon = item?.Weapon;
        // Only guns and bows are fired from a seat.
        if (weapon == null || !(weapon.Kind is WeaponKind.Gun or WeaponKind.Bow)) return;
        // Aims from the eye at the target's feet raised by its stance height.
        Vector3 aim = target.Pos
            + new Vector3(0f, BotAimRules.StanceHeight(target.Mode, target.Crouched, target.Prone), 0f)
            - _b.Eye;
        // The 0.01 floor keeps the pitch division defined when the target is at the eye.
        float range = MathF.Max(0.01f, aim.Length());
        // Aim error shrinks by Skill/15 per call but never below 0.5.
        _aimErr = MathF.Max(0.5f, _aimErr - Skill * (1f / 15f));
        AimWobble(now, out float wobbleYaw, out float wobblePitch);
        _yaw = MathF.Atan2(-aim.X, -aim.Z) + wobbleYaw;
        _pitch = MathF.Asin(MathX.Clamp(aim.Y / range, -1f, 1f)) + wobblePitch;
        OpeningAim(now, range);
        // No firing within 0.4 s of _seenAt.
        if (now - _seenAt < 0.4f) return;
        if (item.Ammo <= 0)
        {
            _btn |= Buttons.Reload;
        }
        else if (range < 120f && !MateInLine(_b.Eye, aim / range, range, out _))
        {
            // Semi-automatic weapons fire every call; automatics fire in two of every three
            // quarter-second windows, giving bursts.
            _fire = !weapon.Automatic || (int)(now * 4d) % 3 != 0;
            _aimShot = 1;
            _btn |= Buttons.Aim;
            NoteShotFired(now);
        }
        Doing = "shooting from the seat";
    }

    // --- revives ------------------------------------------------------

    /// <summary>The downed team-mate to revive: humans first (up to 450 m),
    /// bots within 60 m, the nearest of them. A mate that could not be reached
    /// in time is skipped for a few seconds.</summary>
    private bool DownedMate(MoveState st, double now, out BotMate best, out float dist)
    {
        best = default;
        dist = float.MaxValue;
        bool bestHuman = false;
        bool found = false;
        // A mate revived earlier is counted once it is alive and no longer downed, then tracking
        // clears.
        if (_reviving != 0)
        {
            foreach (BotMate m in _mates)
            {
                if (m.Id == _reviving && m.Alive && m.Mode != MoveMode.Downed)
                {
                    Interlocked.Increment(ref TeamRevives);
                    _reviving = 0;
                    break;
                }
            }
        }
        foreach (BotMate m in _mates)
        {
            if (!m.Alive || !m.PosKnown || m.Mode != MoveMode.Downed) continue;
            // Mates inside a kind 2 zone are not revived.
            if (DangerZoneAt(m.Pos, 0f, out byte kind) != null && kind == 2) continue;
            if (_reviveSkip.TryGetValue(m.Id, out double skipUntil) && skipUntil > now) continue;
            float d = Vector3.Distance(m.Pos, st.Pos);
            // Humans are taken up to 450 m away, bots only up to 60 m.
            if (d > (m.Human ? 450f : 60f)) continue;
            if (bestHuman && !m.Human) continue;
            // A human replaces any bot choice; otherwise the nearer mate wins, and once a human is
            // chosen bots are skipped.
            if (!found || (m.Human && !bestHuman) || d < dist)
            {
                best = m;
                dist = d;
                bestHuman = m.Human;
                found = true;
            }
        }
        if (!found)
        {
            _reviveFor = 0;
            return false;
        }
        if (_reviveFor != best.Id)
        {
            _reviveFor = best.Id;
            _reviveSince = now;
        }
        // A mate not revived within 45 s for a human or 30 s for a bot is skipped for 8 s.
        if (now - _reviveSince > (best.Human ? 45 : 30))
        {
            _reviveSkip[best.Id] = now + 8d;
            _reviveFor = 0;
            return false;
        }
        return true;
    }

    private void Revive(MoveState st, BotMate mate, double now)
    {
        float flat = MathX.Dist2D(mate.Pos, st.Pos);
        float up = MathF.Abs(mate.Pos.Y - st.Pos.Y);
        // Within 1.8 m both across and up or down, the revive itself is run; otherwise the bot
        // moves closer.
        if (flat < 1.8f && up < 1.8f)
        {
            // Use is sent at most every 0.5 s and only while not already reviving; the id goes
            // with its top bit set.
            if (!_b.Reviving && now >= _nextReviveUse)
            {
                _b.Use(0x8000_0000u | mate.Id);
                _nextReviveUse = now + 0.5;
            }
            _reviving = mate.Id;
            Vector3 to = mate.Pos - st.Pos;
            _yaw = MathF.Atan2(-to.X, -to.Z);
            // Looks down at the mate and holds Crouch and Use.
            _pitch = -0.6f;
            _btn |= Buttons.Crouch | Buttons.Use;
            Doing = mate.Human ? "reviving the team's player" : "reviving";
            return;
        }
        _reviving = 0;
        // A human over 10 m away is reached by route walking; otherwise, or if routing fails, the
        // bot goes straight there.
        if (mate.Human && flat > 10f
            && RouteWalk(st, mate.Pos, 6f, now, false, out Vector3 next, out bool failed, 3, false) && !failed)
        {
            MoveTo(next, true, 1.5f, false, false);
            _lastMz = _mz;
            Doing = "running to a downed player";
            return;
        }
        MoveTo(mate.Pos, true, 1.3f, false, false);
        _lastMz = _mz;
        Doing = mate.Human ? "running to a downed player" : "going to revive";
    }

    // --- recall -------------------------------------------------------

    /// <summary>Seconds left in which a recall can still be completed.</summary>
    private float RecallSeconds()
    {
        ZoneState zone = _b.Zone;
        // The time left comes from BotTeamRules using the zone phase, timing and speed together
        // with the match's call-back zone setting.
        return BotTeamRules.RecallSecondsLeft(zone.Phase, _b.Match.CallBackZones, zone.ZoneTime, zone.ShrinkEnd, zone.Speed);
    }

    /// <summary>Whether this bot already carries the skull of that player.</summary>
    private bool HasSkull(ushort owner)
    {
        foreach (Item item in AllItems())
        {
            // The skull's owner id is read from the item's Ammo field.
            if (item.DefId == 700 && item.Ammo == owner) return true;
        }
        return false;
    }

    /// <summary>Team-mate bots on foot that are nearer to a point than this one.</summary>
    private int BotsNearer(Vector3 p, float myDist)
    {
        int count = 0;
        foreach (BotMate m in _mates)
        {
            // Counts living team bots that walk or swim; RecallPick uses this with MyTurn so
            // nearer bots can take a skull first.
            bool onFoot = !m.Human && m.Alive && m.PosKnown && m.Mode is MoveMode.Walk or MoveMode.Swim;
            if (onFoot && Vector3.Distance(m.Pos, p) < myDist) count++;
        }
        return count;
    }

    /// <summary>The nearest usable shop in a safe zone inside the play zone.</summary>
    private bool SelectShop(Vector3 from, out Vector3 pos, out int zone, out float dist)
    {
        pos = default;
        zone = -1;
        dist = float.MaxValue;
        List<SafeZone> zones = _b.Map.SafeZones;
        if (zones == null) return false;
        byte[] states = _b.Match.SafeStates;
        foreach (SafeZone z in zones)
        {
            // Zones marked bad for recalls are passed over.
            if (_rcBadZones.Contains(z.Index)) continue;
            // A zone with no entry in SafeStates gets state 0.
            byte state = states != null && z.Index < states.Length ? states[z.Index] : (byte)0;
            float zoneDist = MathX.Dist2D(z.Pos, from);
            if (!BotTeamRules.SafeZoneUsable(state, zoneDist) || !InsideZone(z.Pos)) continue;
            Vector3 shop = z.Pos;
            float shopDist = zoneDist;
            foreach (var (at, _, _) in z.Shops)
            {
                float d = MathX.Dist2D(at, from);
                // The first shop always replaces the zone centre, then nearer ones win; shops at
                // 30 m then 25 m give 25. A zone with no shops uses its centre.
                if (d < shopDist || shop == z.Pos)
                {
                    shopDist = d;
                    shop = at;
                }
            }
            if (shopDist < dist)
            {
                dist = shopDist;
                pos = shop;
                zone = z.Index;
            }
        }
        return zone >= 0;
    }

    /// <summary>Picks a dead team-mate to bring back: humans first, then the
    /// shortest trip (skull, then shop) that still fits in the time left.</summary>
    private void RecallPick(MoveState st, double now)
    {
        float secondsLeft = RecallSeconds();
        if (secondsLeft <= 0f) return;
        bool bestHuman = false;
        bool found = false;
        float bestTrip = float.MaxValue;
        BotMate best = default;
        uint bestItem = 0u;
        Vector3 bestItemPos = default;
        bool bestCarried = false;
        Vector3 bestShop = default;
        int bestZone = -1;
        foreach (BotMate m in _mates)
        {
            // Three failed recalls rule a mate out for good.
            if (m.Alive || !m.Recallable || !m.PosKnown || _rcFails.GetValueOrDefault(m.Id) >= 3) continue;
            if (_rcSkip.TryGetValue(m.Id, out double skipUntil) && skipUntil > now) continue;
            // Once a human is chosen, bots are no longer considered.
            if (found && bestHuman && !m.Human) continue;
            bool carried = HasSkull(m.Id);
            uint item = 0u;
            // A skull already carried has no trip to it, and the shop distance is then measured
            // from the bot itself.
            Vector3 itemPos = st.Pos;
            if (!carried && !_b.FindSkull(m.Id, m.Pos, out item, out itemPos)) continue;
            // Skulls lying in a safe zone are not fetched.
            if (!carried && DangerZoneAt(itemPos, 0f, out _) != null) continue;
            float toSkull = carried ? 0f : Vector3.Distance(st.Pos, itemPos);
            if (!carried && !BotTeamRules.MyTurn(BotsNearer(itemPos, toSkull), m.Human)) continue;
            if (!SelectShop(itemPos, out Vector3 shop, out int zone, out float toShop)
                || !BotTeamRules.TripOk(m.Human, toSkull, toShop))
                continue;
            float trip = toSkull + toShop;
            // At 5 m/s, with 15 s in hand.
            if (trip / 5f + 15f > secondsLeft) continue;
            // Among mates of the same human status, the shorter trip wins.
            if (found && m.Human == bestHuman && trip >= bestTrip) continue;
            found = true;
            bestHuman = m.Human;
            bestTrip = trip;
            best = m;
            bestItem = item;
            bestItemPos = itemPos;
            bestCarried = carried;
            bestShop = shop;
            bestZone = zone;
        }
        if (!found) return;
        // A carried skull goes straight to the shop stage.
        _rc = bestCarried ? Rc.ToShop : Rc.ToSkull;
        _rcMate = best.Id;
        _rcHuman = bestHuman;
        _rcItem = bestItem;
        _rcItemPos = bestItemPos;
        _rcDead = best.Pos;
        _rcShopPos = bestShop;
        _rcZone = bestZone;
        // All per-recall counters and timers are reset, with the first progress check due in 10 s.
        _rcShop = 0u;
        _rcUses = 0;
        _rcTries = 0;
        _rcStuck = 0;
        _rcSwim = false;
        _rcCounted = false;
        _rcSince = now;
        _rcCheckAt = now + 10d;
        _rcLastDist = float.MaxValue;
        _rcLook = 0d;
        _rcTick = now;
    }

    /// <summary>With time to spare and nobody shooting, loots an unopened
    /// container lying ahead on the way to <paramref name="to"/>.</summary>
    private bool RecallLootOnWay(MoveState st, double now, Vector3 to)
    {
        // Looting is skipped with under 60 s of recall time left or within 6 s of the last threat.
        if (RecallSeconds() < 60f || now - _lastThreat < 6d)
        {
            _rcBox = 0u;
            return false;
        }
        if (_rcBox != 0u)
        {
            NetEntity box = _b.Entity(_rcBox);
            // The current box is dropped once gone, opened or out of time; boxes that still exist
            // are ignored for 180 s.
            if (box == null || box.State != 0 || now > _rcBoxUntil)
            {
                if (box != null) _ignore[_rcBox] = now + 180d;
                _rcBox = 0u;
                _goal = 0u;
            }
        }
        if (_rcBox == 0u)
        {
            // A new box is searched for at most once a second.
            if (now < _rcBoxLook) return false;
            _rcBoxLook = now + 1d;
            Vector3 way = new Vector3(to.X - st.Pos.X, 0f, to.Z - st.Pos.Z);
            if (way.LengthSquared() < 1f) return false;
            _b.Entities(st.Pos, RecallBoxAhead, _ents);
            float nearest = float.MaxValue;
            foreach (NetEntity e in _ents)
            {
                // Only unopened containers whose kind is Ground or lower are looted.
                if (e.Kind != EntKind.Container || e.State != 0 || (LootKind)e.Sub > LootKind.Ground) continue;
                if (_ignore.TryGetValue(e.Id, out double ignoreUntil) && ignoreUntil > now) continue;
                Vector3 off = new Vector3(e.Pos.X - st.Pos.X, 0f, e.Pos.Z - st.Pos.Z);
                // The box must be ahead along the way, within 2.5 m in height and within 9 m of
                // the straight line to the target.
                if (Vector3.Dot(off, way) <= 0f || MathF.Abs(e.Pos.Y - st.Pos.Y) > 2.5f) continue;
                if (MathX.DistToSegment2D(new Vector2(e.Pos.X, e.Pos.Z), new Vector2(st.Pos.X, st.Pos.Z), new Vector2(to.X, to.Z)) > 9f) continue;
                if (DangerZoneAt(e.Pos, 0f, out _) != null) continue;
                float d = off.Length();
                if (d < nearest)
                {
                    nearest = d;
                    _rcBox = e.Id;
                }
            }
            if (_rcBox == 0u) return false;
            _rcBoxUntil = now + RecallBoxSeconds;
        }
        _goal = _rcBox;
        // The loot goal's deadline and next pick are only extended, never shortened.
        _goalDeadline = Math.Max(_goalDeadline, _rcBoxUntil);
        _nextGoalPick = Math.Max(_nextGoalPick, now + 2d);
        // Restarting the recall progress check keeps the detour from counting as being stuck.
        _rcCheckAt = now + 10d;
        _rcLastDist = float.MaxValue;
        if (LootGoal(st, now)) return true;
        // A box LootGoal cannot handle is ignored for 180 s.
        _ignore[_rcBox] = now + 180d;
        _rcBox = 0u;
        return false;
    }

    private void RecallGiveUp(double now)
    {
        // A human is skipped for 25 s and a bot for 90 s; the fail count also rises toward the
        // limit of 3 in RecallPick.
        _rcSkip[_rcMate] = now + (_rcHuman ? 25 : 90);
        _rcFails[_rcMate] = _rcFails.GetValueOrDefault(_rcMate) + 1;
        _rc = Rc.Idle;
        _nextRecallPick = now + 5d;
    }
}

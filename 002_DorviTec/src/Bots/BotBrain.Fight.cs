/*
 * Drives a bot's combat with a chosen target: aiming with lead, reaction delay and wobble, weapon
 * choice and firing, holding fire for teammates, and barricade cover. It also covers fighting
 * animals. Fight runs each engaged tick and can hand off to CoverStep, a state machine in
 * _coverStep (1 equip, 2 deploy, 3 find the placed barricade). CoverStep sets _coverPos,
 * _coverFace and _coverUntil, which later Fight ticks read to alternate peeking and hiding.
 * Actions are written mostly into _yaw, _pitch, _mx, _mz, _btn and _fire.
 */
using System.Numerics;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Bots;

public sealed partial class BotBrain
{
    private void Fight(MoveState st, double now, bool visible, float dist0)
    {
        _lastFight = now;
        var known = Player(_target);
        var tgtNow = known ?? new BotPlayer { Id = _target, Pos = _targetPos, Mode = MoveMode.Walk };
        if (!visible)
        {
            // With the target out of sight, a bot in cover keeps looking toward its last position
            // for up to 4 s after last seeing it.
            if (_coverUntil > now && MathX.Dist2D(st.Pos, _coverPos) < 2.5f && now - _targetSeenAt < 4)
            {
                var dd = _targetPos + new Vector3(0, 1.2f, 0) - _b.Eye;
                float l = MathF.Max(0.01f, dd.Length()); _yaw = MathF.Atan2(-dd.X, -dd.Z); _pitch = MathF.Asin(MathX.Clamp(dd.Y / l, -1, 1));
                _peeking = true; _peekSwitch = now + 1;
                Doing = "peeking";
                return;
            }
            EndCover();
            // Otherwise a non-Easy bot with over 50 health chases the last position if it is over
            // 3 m away and inside the zone. Every other bot drops the target.
            if (Tier != BotTier.Easy && _b.Health > 50 && Vector3.Distance(_targetPos, st.Pos) > 3 && InsideZone(_targetPos))
            {
                MoveTo(_targetPos, false);
                _lastMz = _mz;
                Doing = "chasing";
                return;
            }
            _target = 0;
            return;
        }
        bool fresh = now - _targetSeenAt < 0.3;
        // Data older than 0.3 s is frozen at the last known position with zero velocity, so the
        // aim leads nothing.
        if (!fresh) { tgtNow.Pos = _targetPos; tgtNow.Vel = Vector3.Zero; }
        else tgtNow.Pos += tgtNow.Vel * (float)Math.Clamp(now - _playersAt, 0, 0.25);  // clamped: a stale sample is not extrapolated far
        var enemy = tgtNow.Pos;
        if (known.HasValue && fresh) _targetPos = enemy;
        float dist = Vector3.Distance(enemy, st.Pos);

        if (Retreat(st, now, enemy, dist, tgtNow.Mode == MoveMode.Downed)) return;

        int bestSlot = BestWeaponSlot(dist);
        // A placement in progress runs before the weapon switch, so it keeps the barricade slot
        // selected.
        if (_coverStep > 0 && CoverStep(st, now, enemy)) return;
        if (bestSlot >= 0) _slot = (byte)bestSlot;

        bool downed = tgtNow.Mode == MoveMode.Downed;
        var w = Belt(_slot); var def = w?.Weapon ?? (w == null ? ItemDefs.Fists : null);
        bool gun = def != null && def.Kind is WeaponKind.Gun or WeaponKind.Bow;

        if (now >= _aimHeadNext)
        {
            _aimHeadNext = now + _rng.Range(1.2f, 2.6f);
            _aimHead = _rng.Next() < Skill * (Tier == BotTier.Hard ? 0.55f : 0.35f);
        }
        // Aim height is 0.3 m on a downed target, the stance height when prone and 0.9 m crouched.
        // Otherwise it is the head (1.6) or chest (1.3), chosen again every 1.2–2.6 s.
        float chest = downed ? 0.3f : tgtNow.Prone ? BotAimRules.StanceHeight(tgtNow.Mode, tgtNow.Crouched, true) : tgtNow.Crouched ? 0.9f : _aimHead ? 1.6f : 1.3f;
        float tof = gun && def.ProjectileSpeed > 1f ? dist / def.ProjectileSpeed : 0f;
        var eye = _b.Eye;
        // Lead is flight time scaled by skill. For example, 100 m at 400 m/s is 0.25 s, so a
        // 0.5-skill bot leads a 4 m/s runner by 0.5 m.
        var to = enemy + tgtNow.Vel * tof * Skill + new Vector3(0, chest, 0) - eye;
        float dlen = MathF.Max(0.01f, to.Length());
        float yawWant = MathF.Atan2(-to.X, -to.Z);
        float pitchWant = MathF.Asin(MathX.Clamp(to.Y / dlen, -1f, 1f));
        // Within the tier's reaction time after acquisition, the bot only turns to face the
        // target.
        if (now - _seenAt < BotDifficultyRules.ReactSeconds(Tier, Skill))
        {
            _yaw = yawWant; _pitch = pitchWant;
            Doing = "spotted";
            return;
        }
        // Cover placement starts only for a non-Easy bot with a gun at 14–90 m from a target that
        // is not downed. The bot must be grounded and walking, hold a barricade, and not have
        // started one in the last 25 s.
        if (Tier != BotTier.Easy && !downed && gun && dist > 14 && dist < 90 && _coverStep == 0 && now >= _nextCover && st.Grounded && st.Mode == MoveMode.Walk
            && FindBelt(IsBarricade) >= 0)
        {
            _coverStep = 1; _coverStepAt = now; _nextCover = now + 25;
            Interlocked.Increment(ref CoverTries);
            CoverStep(st, now, enemy);
            return;
        }

        // Aim error shrinks by max(0.2, skill)/12 per call, never below the settled error for this
        // tier and skill.
        _aimErr = MathF.Max(BotDifficultyRules.SettledError(Tier, Skill), _aimErr - MathF.Max(0.2f, Skill) * (1f / 12f));
        AimWobble(now, out float wy, out float wp);
        _yaw = yawWant + wy;
        _pitch = pitchWant + wp;
        if (gun && !downed) OpeningAim(now, dist);

        bool hidden = _coverUntil > now && MathX.Dist2D(st.Pos, _coverPos) < 2.5f;
        bool behind = false;
        if (hidden)
        {
            // Behind cover the bot alternates peeking for 1–1.8 s and hiding for 0.6–1.2 s; an
            // empty weapon forces hiding.
            if (now >= _peekSwitch) { _peeking = !_peeking; _peekSwitch = now + (_peeking ? _rng.Range(1f, 1.8f) : _rng.Range(0.6f, 1.2f)); }
            if (w != null && w.Ammo <= 0) _peeking = false;
            behind = !_peeking;
        }
        if (gun && w.Ammo <= 0) _btn |= Buttons.Reload;
        else if (!behind && def != null)
        {
            bool inRange = def.Kind == WeaponKind.Melee ? dlen < def.Reach + 0.8f : dlen < (def.Kind == WeaponKind.Bow ? 60 : 160);
            if (inRange)
            {
                // Automatic weapons fire continuously under 20 m, and otherwise in two of every
                // three quarter-second windows. Other weapons fire with chance 0.25 + 0.35×skill
                // on each tick.
                _fire = def.Automatic ? dlen < 20 || (int)(now * 4) % 3 != 0 : _rng.Next() < 0.25f + Skill * 0.35f;
                _aimShot = gun ? 1 : 2;
                // Hard bots hold fire and press forward when HardWouldFire rejects the range. This
                // applies only if the target is not firing and the bot was not hurt in the last 2
                // s.
                if (_fire && gun && Tier == BotTier.Hard && !downed && !tgtNow.Firing && now - _lastHurt > 2 && !BotTacticsRules.HardWouldFire(def, dlen))
                {
                    _fire = false;
                    Interlocked.Increment(ref HeldFire);
                    _closeIn = true;
                }
                // A teammate near the ray cancels the shot and records their side for 0.6 s, and
                // the strafe below steps the other way.
                if (_fire && MateInLine(eye, to / dlen, gun ? dlen : def.Reach + 0.8f, out float ms)) { _fire = false; _blockedSide = ms; _blockedUntil = now + 0.6; }
                if (gun && _fire) NoteShotFired(now);
            }
        }
        if (gun && !behind && dlen > 6 && w.Ammo > 0) _btn |= Buttons.Aim;

        if (hidden)
        {
            if (behind) _btn |= Buttons.Crouch;
            var peek = _coverPos;
            if (MathX.Dist2D(st.Pos, peek) > 0.5f) { var dd = peek - st.Pos; dd.Y = 0; MoveLocal(dd, 70); }
            var back = enemy - st.Pos; back.Y = 0;
            // Cover is abandoned when the enemy is within 8 m, or more than 60° away from the
            // direction the barricade was placed toward.
            if (back.Length() < 8 || Vector3.Dot(Vector3.Normalize(back), _coverFace) < 0.5f) _coverUntil = 0;
            Doing = behind ? "behind cover" : "peeking";
            return;
        }

        if (downed && def != null && def.Kind == WeaponKind.Melee) _btn |= Buttons.Crouch;
        if (!downed && dlen > 35 && def != null && def.Kind == WeaponKind.Gun && Skill > 0.6f) _btn |= Buttons.Crouch;
        _mx = StrafeInput(now);
        if (now < _blockedUntil) _mx = (sbyte)(_blockedSide > 0 ? -127 : 127);  // walk around the friend, then carry on
        // Moves forward for melee, beyond 60 m or after a held shot, backs off under 10 m, and
        // otherwise holds range.
        _mz = def != null && def.Kind == WeaponKind.Melee || dlen > 60 || _closeIn ? (sbyte)127 : dlen < 10 ? (sbyte)-70 : (sbyte)0;
        _closeIn = false;
        if (_mx != 0)
        {
            var side = new Vector3(MathF.Cos(_yaw), 0, -MathF.Sin(_yaw)) * MathF.Sign(_mx);
            if (!BotNav.FreeAhead(_b, st.Pos, side, now, out bool ok)) _mx = (sbyte)-_mx;
        }
        if (downed && def?.Kind != WeaponKind.Melee) _mx = 0;  // stay on the finished player
        _lastMz = _mz;
        Doing = def != null && def.Kind == WeaponKind.Melee ? "fighting (melee)" : "fighting";
    }

    /// <summary>
    /// Converts a world direction into stick inputs relative to the current yaw. For example, a
    /// direction straight to the right at speed 70 gives _mx 70 and _mz 0.
    /// </summary>
    private void MoveLocal(Vector3 d, int speed)
    {
        float l = d.Length();
        if (l < 0.01f) return;
        d /= l;
        var fwd = new Vector3(-MathF.Sin(_yaw), 0, -MathF.Cos(_yaw));
        var right = new Vector3(MathF.Cos(_yaw), 0, -MathF.Sin(_yaw));
        _mz = (sbyte)Math.Clamp(Vector3.Dot(d, fwd) * speed, -127, 127);
        _mx = (sbyte)Math.Clamp(Vector3.Dot(d, right) * speed, -127, 127);
    }

    private static bool IsBarricade(Item? it)
    {
        var d = it?.Def; return d?.Deploy?.Kind == DeployKind.Barricade;
    }

    private bool CoverStep(MoveState st, double now, Vector3 enemy)
    {
        int hotbarSlotForBarricade = FindBelt(IsBarricade);
        // The placement is abandoned when no barricade is on the belt, or once 1.2 s pass since
        // the last step timestamp.
        if (hotbarSlotForBarricade < 0 || now - _coverStepAt > 1.2)
        {
            _coverStep = 0;
            return false;
        }
        var to = enemy - st.Pos; to.Y = 0;
        float len = to.Length();
        if (len < 0.1f)
        {
            _coverStep = 0;
            return false;
        }
        to /= len;
        _slot = (byte)hotbarSlotForBarricade;
        _yaw = MathF.Atan2(-to.X, -to.Z);
        _pitch = -0.72f;
        _btn |= Buttons.Crouch;
        Doing = "placing cover";

        if (_coverStep == 1)
        {
            // Step 1 waits until the barricade slot is active, 0.2 s have passed and ViewOn(4f)
            // holds.
            if (_b.ActiveSlot == hotbarSlotForBarricade && now - _coverStepAt > 0.2 && ViewOn(4f))
                _coverStep = 2;
            return true;
        }
        if (_coverStep == 2)
        {
            _b.Deploy(hotbarSlotForBarricade, 0, _yaw, _pitch);
            _coverStep = 3; _coverStepAt = now; _useAmount = Belt(hotbarSlotForBarricade)?.Amount ?? 0;
            return true;
        }
        // A barricade now stands in front of us within 4 m: take cover behind it.
        if (now - _coverStepAt > 0.25)
        {
            _b.Entities(st.Pos, 4f, _ents);
            foreach (var e in _ents)
                if (e.Kind == EntKind.Deployable && ItemDefs.Get(e.Def)?.Deploy?.Kind == DeployKind.Barricade
                    && Vector3.Dot(e.Pos - st.Pos, to) > 0.3f)
                {
                    Interlocked.Increment(ref CoversPlaced);
                    _coverFace = to;
                    _coverPos = e.Pos - to * 1.0f;  // just behind it, on our side
                    _coverPos.Y = st.Pos.Y;
                    _coverUntil = now + 20;
                    _peeking = false; _peekSwitch = now + 0.8;
                    break;
                }
            _coverStep = 0;
        }
        return true;
    }

    private void EndCover()
    {
        _coverStep = 0;
        _coverUntil = 0;
    }

    private bool AnimalFight(MoveState st, float enemyDist)
    {
        if (!_b.AnimalThreat(out var animal, out float ah, out string how)) return false;
        float dist = Vector3.Distance(animal, st.Pos);
        if (enemyDist < dist) return false;
        int bestSlot = BestWeaponSlot(dist);
        if (bestSlot >= 0) _slot = (byte)bestSlot;
        var to = animal + new Vector3(0, ah * 0.6f, 0) - _b.Eye;
        float l = MathF.Max(0.01f, to.Length());
        _yaw = MathF.Atan2(-to.X, -to.Z);
        _pitch = MathF.Asin(MathX.Clamp(to.Y / l, -1f, 1f));
        var w = Belt(_slot); var def = w?.Weapon ?? (w == null ? ItemDefs.Fists : null);
        bool gun = def != null && def.Kind is WeaponKind.Gun or WeaponKind.Bow;
        if (gun && w.Ammo <= 0) _btn |= Buttons.Reload;
        else if (def != null && (def.Kind == WeaponKind.Melee ? l < def.Reach + 1 : l < 60))
        { _fire = (def.Automatic || _rng.Next() < 0.5f) && !MateInLine(_b.Eye, to / l, l, out _); _aimShot = def.Kind == WeaponKind.Melee ? 2 : 1; }
        _mz = def != null && def.Kind == WeaponKind.Melee ? (sbyte)90 : dist < 4 ? (sbyte)-90 : (sbyte)0;
        _lastMz = _mz;
        Doing = "fighting an animal";
        return true;
    }

    private int BestWeaponSlot(float dist = 30)
    {
        int best = -1; float bestScore = -1;
        // Scans the six belt slots, skipping throwables, the hammer and broken items, and keeps
        // the one with the highest WeaponScore. Returns -1 when none qualifies.
        for (int i = 0; i < 6; i++)
        {
            var it = Belt(i);
            var def = it?.Def?.Weapon;
            if (def == null || def.Kind == WeaponKind.Throwable || it!.DefId == ItemDefs.Hammer || Durability.Broken(it)) continue;
            float s = WeaponScore(it!, dist);
            if (s > bestScore) { bestScore = s; best = i; }
        }
        return best;
    }
}

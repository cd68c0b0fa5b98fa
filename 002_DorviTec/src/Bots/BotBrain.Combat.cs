/*
 * Movement and targeting helpers for a bot. They choose a parachute landing point, steer toward a
 * point by writing the yaw, pitch, stick and button fields, detect a lack of progress, check for
 * teammates in the line of fire and give the zone heading. MoveDirect sets _navMoved whenever it
 * steers. Once a second Progress reads and clears that flag to decide whether the bot is stuck.
 * Its escalating reactions reach MoveDirect again through _sidestepUntil and _noJumpUntil.
 */
using System.Numerics;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;

namespace DorviTec.Bots;

public sealed partial class BotBrain
{
    private Vector3 PickLanding(Vector3 start, Vector3 dir, float len, Rng rng)
    {
        var map = _b.Map;
        float top = MathF.Max(start.Y, _b.Match.PlaneEnd.Y);
        float glideAt = map.Height(start.X + dir.X * len * 0.5f, start.Z + dir.Z * len * 0.5f);
        // Glide ceiling from the drop height above the ground at the halfway point. For example,
        // top 1000 and ground 100 give (740/34)*32+250 ≈ 946, inside the 350–1100 clamp.
        float glide = MathX.Clamp((top - glideAt - 160f) / 34f * 40f * 0.8f + 250f, 350f, 1100f);
        var flat = new Vector3(dir.X, 0, dir.Z);

        var rich = map.Monuments.Where(m => m.Radius >= 100 && !PlaneSim.WouldBeStartled(in m, _b.Match.PlaneEnd, _b.Match.PlaneYaw, 0f)).ToList();
        // There is a 20% chance of heading for a large monument. The point is a random ring offset
        // around it and is kept only if it is on land; otherwise the corridor search below runs.
        if (rich.Count > 0 && rng.Chance(0.2f))
        {
            var m = rich[rng.Range(0, rich.Count)];
            float a = rng.Next() * MathF.PI * 2f;
            float r = rng.Range(40f, MathF.Max(120f, m.Radius * 1.2f));
            var pos = m.Pos + new Vector3(MathF.Cos(a) * r, 0, MathF.Sin(a) * r);
            if (map.IsLand(pos.X, pos.Z)) return pos;
        }

        Vector3? best = null; float bestH = -1f; int seen = 0;
        // Samples up to 160 points and stops once three pass. A point passes if it lies 35–120% of
        // len along the path, at most 35% of len sideways, and below the glide ceiling.
        for (int i = 0; i < 160 && seen < 3; i++)
        {
            var p = map.RandomLand(rng, 0.8f, 400, 0.3f);
            float ground = map.Height(p.X, p.Z);
            if (ground >= glide) continue;
            var to = p - start; to.Y = 0;
            float along = Vector3.Dot(to, flat);
            if (along < len * 0.35f || along > len * 1.2f) continue;
            float off = (to - flat * along).Length();
            if (off > len * 0.35f) continue;
            seen++;
            if (ground > bestH) { bestH = ground; best = p; }
        }
        return best ?? map.RandomLand(rng, 0.7f, 400, 0.3f);
    }

    private void MoveDirect(Vector3 p, bool sprint = true, float stopAt = 0.4f, bool allowWater = false, bool floor = false)
    {
        var st = _b.Self;
        double now = _b.Clock;
        // The bot has arrived when it is within stopAt horizontally. With floor set the height
        // must also match within 2 m, so a bot on the wrong storey keeps moving.
        if (MathX.Dist2D(p, st.Pos) < stopAt) { if (!floor || MathF.Abs(p.Y - st.Pos.Y) < 2f) { _mz = 0; return; } }
        bool swim = st.Mode == MoveMode.Swim;
        var go = _nav.Steer(_b, p, now, swim, out bool jump, allowWater, floor);
        var to = go - st.Pos; to.Y = 0;
        if (to.LengthSquared() < 0.01f) { _mz = 0; return; }
        // When water is ahead and not allowed, the bot faces it but strafes instead of walking in.
        // It flips sides every 3 seconds of clock time so it edges along the shore.
        if (!swim && !allowWater && BotNav.WaterAhead(_b, st.Pos, Vector3.Normalize(to), now)) { _yaw = MathF.Atan2(-to.X, -to.Z); _pitch = 0; _mx = (sbyte)((((int)now / 3) & 1) == 0 ? 127 : -127); _navMoved = true; return; }
        _yaw = MathF.Atan2(-to.X, -to.Z);
        _pitch = 0;
        _mz = 127;
        bool tight = _nav.Tight;
        if (tight && !swim) OpenDoorAhead(go);
        if (now < _sidestepUntil && !tight) { _mx = (sbyte)(_sidestepDir > 0 ? 127 : -127); _mz = (sbyte)(now < _treeDodgeUntil ? -60 : 60); }
        if (sprint && !tight) _btn |= Buttons.Sprint;
        if (tight) { jump = false; if (!ViewOn(15f)) _mz = 0; }
        if (_nav.VaultNow && st.Grounded && !swim) { _btn |= Buttons.Crouch; if (ViewOn(10f)) jump = true; }
        if (!jump && !tight && st.Grounded && !swim)
        {
            var fwd = new Vector3(-MathF.Sin(_yaw), 0, -MathF.Cos(_yaw));
            // The obstacle probe runs only in one quarter of each 4/30 s cycle, and it triggers a
            // jump only when it reports the path blocked.
            if (now * 30 % 4 < 1 && BotNav.FreeAhead(_b, st.Pos, fwd, now, out bool blocked) && blocked) jump = true;
        }
        if (now < _noJumpUntil) jump = false;
        // Jump is pressed only on a rising edge; _jumpLast remembers whether it was pressed this
        // tick.
        if (jump && !_jumpLast && st.Grounded) _btn |= Buttons.Jump;
        _jumpLast = (_btn & Buttons.Jump) != 0;
        _navMoved = true;
    }

    private void Progress(MoveState st, double now)
    {
        if (now - _progressAt < 1.0) return;
        bool moved = _navMoved;
        _navMoved = false;
        float d = MathX.Dist2D(st.Pos, _progressPos);
        _progressPos = st.Pos; _progressAt = now;
        if (!moved || d > 0.8f) { if (d > 0.8f) _stuck = 0; return; }
        _stuck++;
        Interlocked.Increment(ref Unstucks);
        // Reactions escalate with consecutive stuck checks. From 2 the bot sidesteps randomly and,
        // if underground, requests a climb for 60 s. From 4 the goal is dropped. At 6 the wander
        // target is renewed and the counter restarts.
        if (_stuck >= 2 && Underground(st)) _climbWanted = now + 60;
        var fwd = new Vector3(-MathF.Sin(_yaw), 0, -MathF.Cos(_yaw));
        _nav.Invalidate(_b, st.Pos, fwd, now);
        if (_stuck >= 2) { _sidestepUntil = now + 0.9; _sidestepDir = _rng.Chance(0.5f) ? 1 : -1; }
        if (_stuck >= 4 && _goal != 0) DropGoal(now, 60);
        if (_stuck >= 6) { _wanderUntil = 0; _stuck = 0; }
        if (now >= _noJumpUntil) _btn |= Buttons.Jump;
    }

    /// <summary>Another bot between the shooter and the target: mates stay alive.</summary>
    private bool MateInLine(Vector3 eye, Vector3 dir, float dist, out float side)
    {
        side = 0;
        foreach (var m in _mates)
        {
            if (m.Id == _b.MyId || !m.Alive || !m.PosKnown) continue;
            if (m.Mode is MoveMode.InPlane or MoveMode.Freefall or MoveMode.Parachute or MoveMode.Driving) continue;  // they are up to something else
            float height = m.Mode == MoveMode.Downed ? 0.35f : 1f;
            var to = m.Pos + m.Vel * 0.15f + new Vector3(0, height, 0) - eye;
            float along = Vector3.Dot(to, dir);
            if (along < 0.3f || along > dist + 0.5f) continue;
            var off = to - dir * along;
            // Tolerance widens with range: 0.75 m plus 1 cm per metre, so a mate 50 m out blocks
            // within 1.25 m of the ray. Downed mates use a flat 0.6 m.
            if (off.Length() > (m.Mode == MoveMode.Downed ? 0.6f : 0.75f + along * 0.01f)) continue;
            side = Vector3.Dot(off, Vector3.Cross(dir, Vector3.UnitY)) >= 0 ? 1 : -1;
            return true;
        }
        return false;
    }

    /// <summary>Flat direction toward the current or upcoming zone centre.</summary>
    private Vector3? ZoneHeading(MoveState st)
    {
        if (!_b.HasZone) return null;
        var z = _b.Zone;
        // Uses the next centre once the zone is shrinking or the shrink starts within 45 s,
        // otherwise the current centre.
        var aim = z.Shrinking || z.ShrinkStart - z.ZoneTime < 45f
            ? new Vector3(z.NextCenter.X, 0, z.NextCenter.Y) : new Vector3(z.CurCenter.X, 0, z.CurCenter.Y);
        var to = aim - st.Pos;
        to.Y = 0;
        return to.LengthSquared() > 1 ? Vector3.Normalize(to) : null;
    }

}

using System.Numerics;
using LiteNetLib;
using DorviTec.Physics;

namespace DorviTec.Server;

// Scientists are npc players like the bots: their input goes through the same queue and
// ProcessInput as a client's, so they walk, shoot and reload by the same rules.
public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// One tick of every scientist: a training dummy paces, a mission npc (train crew,
    /// friendly, chaser) gets its mission input, the rest guard their post - scan, react,
    /// fire in bursts, answer whoever shot them or a mate, and otherwise patrol.
    /// </summary>
    void TickScientists()
    {
        // By index: the mission inputs can seat and unseat npcs but never add or remove one.
        for (int i = 0; i < _scientists.Count; i++)
        {
            var s = _scientists[i];
            var p = s.P;
            // Dead, gone from the match, or still working through earlier input.
            if (!p.Alive || Players.GetValueOrDefault(p.Id) != p || p.Inputs.Count > 2) continue;
            if (s.Dummy) { DummyInput(s); continue; }
            if (MissionSciInput(s)) continue;
            SciInput(s);
        }
    }

    // A guard's own input: fight what it sees, else turn on who shot it or a mate, else patrol.
    void SciInput(Scientist s)
    {
        var p = s.P;
        if (s.Sleeps)
        {
            // A map spawner's npc sleeps until a player comes within aggro range or it is shot;
            // asleep it sends no input at all, so it costs nothing.
            if (Time >= s.SleepCheck)
            {
                s.SleepCheck = Time + 1;
                s.Asleep = !RealPlayerNear(p.Move.Pos, SciAggroRange) && Time - p.LastAttackTime > 20;
            }
            if (s.Asleep) return;
        }
        var cmd = new InputCmd { Seq = p.LastSeq + 1, Slot = 0, Yaw = p.Yaw, Pitch = 0 };
        var t = SciLook(s);
        if (t != null)
        {
            s.Hunt = 0;
            SciFire(s, t, 0f, ref cmd);
            // Closes in on a target out past 25 m, as far as its post allows.
            // It faces the target already, so forward is toward it (walking: no sprint while shooting).
            if (MathX.Dist2D(p.Move.Pos, t.Move.Pos) > 25f && SciCanAdvance(s, t))
                cmd.MoveZ = (sbyte)Math.Min(127f, s.Speed);
        }
        else if (SciShooter(s) is { } shooter)
        {
            // Shot at from out of sight: face the shooter and go after them while the post
            // allows, else hold and watch that way.
            s.Hunt = shooter.Id;
            if (SciCanAdvance(s, shooter)) SciStep(s, shooter.Move.Pos, ref cmd);
            else cmd.Yaw = YawTo(p.Move.Pos, shooter.Move.Pos);
        }
        else
        {
            s.Hunt = 0;
            SciPatrol(s, ref cmd);
        }
        // A guard posted on a ledge never walks off it.
        if (s.Ledge && LedgeAhead(p, cmd)) { cmd.MoveX = 0; cmd.MoveZ = 0; }
        p.Inputs.Enqueue(cmd);
    }

    /// <summary>A chaser on foot walks (runs, once set to) straight at the spot; true: its input for this tick is given.</summary>
    bool ChaserWalk(Scientist s, Vector3 to)
    {
        var p = s.P;
        var cmd = new InputCmd { Seq = p.LastSeq + 1, Slot = 0, Yaw = p.Yaw, Pitch = 0 };
        SciStep(s, to, ref cmd);
        p.Inputs.Enqueue(cmd);
        return true;
    }

    /// <summary>A train crew member not driving: fires from the wagon at what it sees; the train's speed spoils its aim.</summary>
    void CrewShoot(Scientist s, SVehicle veh, ref InputCmd cmd)
    {
        if (SciLook(s) is { } t) SciFire(s, t, MathF.Abs(veh.State.Speed) * 0.004f, ref cmd);
    }

    // The scan, a few times a second: keeps a target while it stays in sight within aggro range,
    // else takes the nearest real player in sight within its Sight. A new target restarts the
    // reaction time.
    ServerPlayer? SciLook(Scientist s)
    {
        var p = s.P;
        Players.TryGetValue(s.Target, out var t);
        if (Time < s.NextLook) return t is { Alive: true } ? t : null;
        // Ids spread the scans of many guards over the ticks.
        s.NextLook = Time + 0.25 + (p.Id % 4) / 120.0;
        var eye = p.Eye;
        if (t != null && !(SciCanSee(eye, t, SciAggroRange))) t = null;
        if (t == null)
        {
            float best = s.Sight;
            foreach (var o in Players.Values)
            {
                if (!SciCanSee(eye, o, best)) continue;
                best = Vector3.Distance(eye, o.Move.Pos);
                t = o;
            }
        }
        if (t == null) { s.Target = 0; return null; }
        if (t.Id != s.Target) { s.Target = t.Id; s.TargetSince = Time; }
        return t;
    }

    // A live real player in the match within range, not on the plane or under a canopy, with a
    // clear line from the eye to their chest.
    bool SciCanSee(Vector3 eye, ServerPlayer o, float range)
    {
        if (o.Npc || !o.Alive || !o.InMatch || o.Vanish) return false;
        if (o.Move.Mode is MoveMode.InPlane or MoveMode.Freefall or MoveMode.Parachute) return false;
        var chest = o.Move.Pos + new Vector3(0, 1.3f, 0);
        return Vector3.DistanceSquared(eye, chest) <= range * range && World.LineOfSight(eye, chest, 0);
    }

    // Aims at the target's chest with an error re-rolled twice a second (wider with distance and
    // the given extra), waits out the reaction time, then fires in bursts with pauses between,
    // reloading when the magazine is empty. Semi-automatics are pressed once per shot.
    void SciFire(Scientist s, ServerPlayer t, float extraErr, ref InputCmd cmd)
    {
        var p = s.P;
        var to = t.Move.Pos + new Vector3(0, 1.3f, 0) - p.Eye;
        float dist = MathF.Max(0.01f, to.Length());
        if (Time >= s.NextErr)
        {
            s.NextErr = Time + 0.5;
            float spread = 0.03f + dist * 0.0004f + extraErr;
            s.ErrYaw = (_rng.Next() * 2f - 1f) * spread;
            s.ErrPitch = (_rng.Next() * 2f - 1f) * spread * 0.5f;
        }
        cmd.Yaw = MathF.Atan2(-to.X, -to.Z) + s.ErrYaw;
        cmd.Pitch = MathF.Asin(MathX.Clamp(to.Y / dist, -1f, 1f)) + s.ErrPitch;
        if (Time - s.TargetSince < SciReaction) return;
        var gun = p.Held;
        if (gun?.Def?.Weapon is not { } w) return;
        if (gun.Ammo <= 0)
        {
            if (p.ReloadEnd <= 0 && (p.PrevButtons & Buttons.Reload) == 0) cmd.Buttons |= Buttons.Reload;
            return;
        }
        // PauseUntil is also how a passive npc is made (double.MaxValue): it never starts a burst.
        if (Time >= s.BurstUntil && Time >= s.PauseUntil)
        {
            s.BurstUntil = Time + _rng.Range(0.4f, 1.2f);
            s.PauseUntil = s.BurstUntil + _rng.Range(0.5f, 1.2f);
        }
        if (Time >= s.BurstUntil) return;
        if (w.Automatic || (p.PrevButtons & Buttons.Fire) == 0) cmd.Buttons |= Buttons.Fire;
    }

    // Heads for a spot: turns to it and walks at the npc's pace, sprinting when set to run.
    void SciStep(Scientist s, Vector3 to, ref InputCmd cmd)
    {
        var p = s.P;
        var d = to - p.Move.Pos;
        if (d.X * d.X + d.Z * d.Z < 0.36f) return;   // within 0.6 m: there
        cmd.Yaw = MathF.Atan2(-d.X, -d.Z);
        cmd.MoveZ = (sbyte)(s.Run ? 127 : Math.Min(127f, s.Speed));
        if (s.Run) cmd.Buttons |= Buttons.Sprint;
    }

    // Nothing to fight: walk the map's path, else wander the move points or the patrol radius
    // round the post, waiting a moment at each stop. Patrol 0 holds the post.
    void SciPatrol(Scientist s, ref InputCmd cmd)
    {
        var p = s.P;
        if (Time < s.WaitUntil) return;
        if (s.Path is { Count: > 1 } path)
        {
            var node = path[Math.Clamp(s.PathAt, 0, path.Count - 1)];
            if (MathX.Dist2D(p.Move.Pos, node) > 0.8f) { SciStep(s, node, ref cmd); return; }
            s.WaitUntil = Time + s.PathWait;
            int next = s.PathAt + s.PathDir;
            if (next < 0 || next >= path.Count)
            {
                if (s.PathStop) return;                  // stays at the end
                if (s.PathLoop) next = (next + path.Count) % path.Count;
                else { s.PathDir = -s.PathDir; next = s.PathAt + s.PathDir; }   // back the way it came
            }
            s.PathAt = next;
            return;
        }
        if (s.Patrol <= 0 && s.MovePoints is not { Count: > 0 }) return;
        if (MathX.Dist2D(p.Move.Pos, s.WanderTo) < 0.8f || Time > s.WanderUntil)
        {
            // Arrived, or gave up after 20 s: a pause, then the next spot.
            if (Time <= s.WanderUntil) s.WaitUntil = Time + _rng.Range(2f, 6f);
            s.WanderUntil = Time + 20;
            if (s.MovePoints is { Count: > 0 } mp) s.WanderTo = mp[_rng.Range(0, mp.Count)];
            else
            {
                float a = _rng.Next() * MathF.Tau, r = _rng.Next() * s.Patrol;
                var at = s.Home + new Vector3(MathF.Cos(a) * r, 0, MathF.Sin(a) * r);
                at.Y = s.Home.Y;
                s.WanderTo = at;
            }
            return;
        }
        SciStep(s, s.WanderTo, ref cmd);
    }

    static float YawTo(Vector3 from, Vector3 to) => MathF.Atan2(-(to.X - from.X), -(to.Z - from.Z));

    // A live real player in the match within r of the spot.
    bool RealPlayerNear(Vector3 at, float r)
    {
        foreach (var o in Players.Values)
            if (!o.Npc && o.Alive && o.InMatch && !o.Vanish && Vector3.DistanceSquared(o.Move.Pos, at) <= r * r) return true;
        return false;
    }
}

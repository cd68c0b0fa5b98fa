/*
 * Handles per-tick decisions outside combat. These are wandering to random dry points inside the
 * next zone, running into the zone, and scanning nearby players to pick a visible target. Scan
 * refreshes _players and _playersAt, which Fight and Player read later, and sets _target,
 * _targetPos and _targetSeenAt. Visible and InSafeZone are the filters it applies to candidates.
 */
using System.Numerics;
using DorviTec.Map;
using DorviTec.Physics;
using DorviTec.Zone;

namespace DorviTec.Bots;

public sealed partial class BotBrain
{
    private void Wander(MoveState st, double now)
    {
        // A new wander point is picked when the timer expires or the bot is within 3 m of the old
        // one. If all 12 tries land in water or a danger zone, the old point is kept.
        if (now > _wanderUntil || MathX.Dist2D(st.Pos, _wanderTo) < 3f)
        {
            _wanderUntil = now + _rng.Range(15f, 35f);
            var c = _b.HasZone ? new Vector3(_b.Zone.NextCenter.X, 0, _b.Zone.NextCenter.Y) : st.Pos;
            // Points lie on a ring at 30–85% of the next zone radius, or 120 m around the bot when
            // there is no zone. Any point over 400 m away is pulled in to 200 m in the same
            // direction.
            float r = _b.HasZone ? _b.Zone.NextRadius * _rng.Range(0.3f, 0.85f) : 120f;
            for (int i = 0; i < 12; i++)
            {
                float a = _rng.Next() * MathF.PI * 2;
                var p = c + new Vector3(MathF.Cos(a) * r, 0, MathF.Sin(a) * r);
                if (MathX.Dist2D(p, st.Pos) > 400f) p = st.Pos + Vector3.Normalize(p - st.Pos) * 200f;
                if (_b.Map.WaterLevel(p.X, p.Z) > _b.Map.Height(p.X, p.Z)) continue;
                if (DangerZoneAt(p, 10f, out _) != null) continue;  // no wandering INTO one
                _wanderTo = new Vector3(p.X, _b.Map.Height(p.X, p.Z), p.Z);
                break;
            }
        }
        MoveTo(_wanderTo);
        _lastMz = _mz;
        Doing = "wandering";
    }

    // ---- zone ------------------------------------------------------------

    private bool Zone(MoveState st, double now)
    {
        if (!ZoneRun(st)) return false;
        var z = _b.Zone;
        var cur = new Vector3(z.CurCenter.X, 0, z.CurCenter.Y);
        var next = new Vector3(z.NextCenter.X, 0, z.NextCenter.Y);
        bool shrinking = z.Shrinking || z.ShrinkStart - z.ZoneTime < 45f;
        var center = shrinking ? next : cur;
        float r = shrinking ? z.NextRadius : z.CurRadius;
        var off = st.Pos - center; off.Y = 0;
        float d = off.Length();
        // Three quarters of the way in: the edge slides under you while walking.
        var go = d > 1f ? center + off / d * MathF.Max(0, r * 0.75f - 5f) : center;
        go.Y = _b.Map.Height(go.X, go.Z);
        go = SafeTarget(go);
        MoveTo(go, true, 0.4f, true);
        _lastMz = _mz;
        Doing = "running to the zone";
        return true;
    }

    // ---- scanning ---------------------------------------------------------

    private void Scan(MoveState st, double now)
    {
        _b.Players(st.Pos, 150f, _players);
        _playersAt = now;
        if (InSafeZone(st.Pos)) { _target = 0; return; }
        var eye = _b.Eye;
        int seen = 0;
        ushort best = 0; float bestD = float.MaxValue; Vector3 bestPos = default;
        // The current target is preferred: its distance counts 0.7.
        BotPlayer? keep;
        { keep = null; foreach (var p in _players) if (p.Id == _target) keep = p; };
        if (keep != null && !keep.Value.Mate && Visible(eye, keep.Value)) { best = _target; bestD = Vector3.Distance(keep.Value.Pos, st.Pos) * 0.7f; bestPos = keep.Value.Pos; seen++; }
        _players.Sort((x, y) => Vector3.DistanceSquared(x.Pos, st.Pos).CompareTo(Vector3.DistanceSquared(y.Pos, st.Pos)));
        foreach (var p in _players)
        {
            // At most four candidates are considered, and this count includes the kept target and
            // those that fail the visibility ray, which bounds raycasts per scan.
            if (seen >= 4) break;
            if (p.Mate || p.Id == _target || Vector3.Distance(p.Pos, st.Pos) >= bestD) continue;
            float d = Vector3.Distance(p.Pos, st.Pos);
            // The sight limit is 70 m for NPCs and 150 m for players, scaled by the tier's sight
            // factor.
            if (d > (p.Npc ? 70f : 150f) * BotDifficultyRules.SightScale(Tier)) continue;
            if (InSafeZone(p.Pos)) continue;
            seen++;
            if (!Visible(eye, p)) continue;
            bestD = d; best = p.Id; bestPos = p.Pos;
        }
        if (best == 0) return;
        // A new target, or one unseen for over 3 s, restarts acquisition. Aim error resets to
        // between 5 and 1.2 depending on skill, and the reaction timer and opening start again.
        if (best != _target || now - _targetSeenAt > 3)
        {
            _target = best;
            _aimErr = MathX.Lerp(5f, 1.2f, Skill);
            _seenAt = now;
            StartOpening();
        }
        _targetPos = bestPos;
        _targetSeenAt = now;
    }

    /// Eye to torso ray. Low stances shorten the sight range, grass included.
    /// A player firing within 60 m counts regardless: the muzzle flash gives
    /// them away.
    private bool Visible(Vector3 eye, in BotPlayer p)
    {
        float h = p.Mode == MoveMode.Downed ? 0.4f : p.Prone ? 0.3f : p.Crouched ? 0.9f : 1.3f;
        var aim = p.Pos + new Vector3(0, h, 0);
        var to = aim - eye;
        float d = to.Length();
        if (d < 0.05f) return true;
        var hit = _b.World.BulletRay(eye, to / d, d, ColLayer.WorldNoWater, 0, false);
        // Geometry hit before the aim point blocks sight; the 5 cm margin tolerates hits at the
        // aim point itself.
        if (hit.Hit && hit.Dist < d - 0.05f) return false;
        if (p.Firing && d < 60) return true;
        bool laid = p.Prone && p.Mode != MoveMode.Downed;
        if (laid || (p.Crouched && p.Mode != MoveMode.Downed))
        {
            float grass = _b.Map?.GrassAt(p.Pos.X, p.Pos.Z) ?? 0f;
            bool looking = p.Id == _target && _b.Clock - _targetSeenAt < 3;
            // Low stances get a reduced range depending on grass, crawling movement (speed over
            // 0.3 m/s) and whether this bot was already tracking them.
            if (d > BotAimRules.SightRange(laid, p.Crouched, grass, laid && p.Vel.LengthSquared() > 0.09f, looking) * BotDifficultyRules.SightScale(Tier)) return false;
        }
        // Foliage hides targets beyond 3 m when they lie prone, or beyond 8 m otherwise.
        if (d > (laid ? 3f : 8f) && _b.World.FoliageBetween(eye, aim, 2f)) return false;
        return true;
    }

    private BotPlayer? Player(ushort id)
    {
        foreach (var p in _players) if (p.Id == id) return p;
        return null;
    }

    private bool InSafeZone(Vector3 p)
    {
        var zones = _b.Map?.SafeZones;
        if (zones == null) return false;
        // A zone counts while the server publishes no state for it or one below 2.
        var states = _b.Match.SafeStates;
        foreach (var z in zones)
            if (z.Contains(p) && (z.Index >= states.Length || states[z.Index] < 2)) return true;
        return false;
    }
}

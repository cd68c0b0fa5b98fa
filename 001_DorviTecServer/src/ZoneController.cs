using System.Numerics;
using System.Text.Json.Serialization;
using DorviTec.Map;

namespace DorviTec.Zone;

/// <summary>The "zone" section of server.json.</summary>
public sealed class ZoneConfig
{
    /// <summary>Zone clock speed: 2 runs the whole schedule in half the time.</summary>
    [JsonPropertyName("speed")] public float Speed { get; set; } = 1f;
    /// <summary>The longest a match may take: the schedule closes to its last circle within it.</summary>
    [JsonPropertyName("max_match_seconds")] public float MaxMatchSeconds { get; set; } = 1500f;
}

/// <summary>
/// The shrinking circle. Each phase marks the next circle inside the current one, waits, then
/// shrinks onto it; the last phase holds its small circle. The schedule runs on a zone clock that
/// every enemy kill pushes forward by <see cref="KillBonus"/>, so a fighting lobby closes sooner.
/// </summary>
public sealed class ZoneController
{
    /// <summary>Radius of each phase's circle as a fraction of the first (the land), the last held.</summary>
    static readonly float[] Radii = { 1f, 0.65f, 0.42f, 0.27f, 0.17f, 0.1f, 0.055f, 0.025f };
    /// <summary>Damage per second outside the circle in each phase.</summary>
    static readonly float[] DpsOf = { 1f, 2f, 3f, 5f, 7f, 10f, 15f, 20f };
    /// <summary>Share of a phase spent waiting before the circle moves; the rest is the shrink.</summary>
    const float WaitShare = 0.6f;

    readonly Rng _rng;
    readonly GameMap _map;
    readonly ZoneConfig _cfg;
    readonly float[] _phaseLen;
    ZoneState _s;

    public ZoneState State => _s;
    public int PhaseCount => Radii.Length;
    /// <summary>Zone clock seconds from the first marking to the last circle.</summary>
    public float TotalZoneTime { get; }
    /// <summary>Zone clock seconds each enemy kill adds.</summary>
    public float KillBonus { get; }
    public int EnemyKills { get; private set; }
    /// <summary>Zone seconds run by Update, without the kill bonus.</summary>
    public float Elapsed { get; private set; }
    /// <summary>The zone clock: Elapsed plus the kill bonus earned.</summary>
    public float ZoneTime => Elapsed + EnemyKills * KillBonus;

    public ZoneController(ZoneConfig cfg, GameMap map, ulong seed, int players)
    {
        _cfg = cfg;
        _map = map;
        _rng = new Rng(seed);
        // A full server uses the whole match time; a small one closes in as little as half of it.
        TotalZoneTime = MathF.Max(60f, cfg.MaxMatchSeconds) * Math.Clamp(0.5f + players / 100f, 0.5f, 1f);
        // Killing everyone but one brings the end a third sooner.
        KillBonus = TotalZoneTime / 3f / Math.Max(1, players - 1);
        // Earlier phases are longer: phase i takes a share proportional to (count - 1 - i).
        int shrinking = Radii.Length - 1;
        float weights = shrinking * (shrinking + 1) / 2f;
        _phaseLen = new float[shrinking];
        for (int i = 0; i < shrinking; i++) _phaseLen[i] = TotalZoneTime * (shrinking - i) / weights;

        var (centre, radius) = map.LandBounds();
        _s.CurCenter = _s.FromCenter = centre;
        _s.CurRadius = _s.FromRadius = radius * Radii[0];
        StartPhase(0, 0f);
        Update(0f);
    }

    /// <summary>Advances the zone by dt seconds of zone time (the caller has applied the speed).</summary>
    public void Update(float dt)
    {
        Elapsed += dt;
        Step();
    }

    /// <summary>An enemy player was killed: the zone clock jumps ahead.</summary>
    public void OnEnemyKill()
    {
        EnemyKills++;
        Step();
    }

    /// <summary>Whether a position lies outside the current circle.</summary>
    public bool Outside(Vector3 pos) => Vector2.DistanceSquared(new Vector2(pos.X, pos.Z), _s.CurCenter) > _s.CurRadius * _s.CurRadius;

    void Step()
    {
        float now = ZoneTime;
        // A kill bonus can carry the clock past several phases at once.
        while (!_s.Final && now >= _s.ShrinkEnd)
        {
            _s.CurCenter = _s.NextCenter; _s.CurRadius = _s.NextRadius;
            StartPhase(_s.Phase + 1, _s.ShrinkEnd);
        }
        _s.ZoneTime = now;
        _s.Speed = Math.Clamp(_cfg.Speed, 0.05f, 10f);
        _s.Shrinking = !_s.Final && now >= _s.ShrinkStart;
        if (_s.Shrinking)
        {
            float t = (now - _s.ShrinkStart) / MathF.Max(0.001f, _s.ShrinkEnd - _s.ShrinkStart);
            _s.CurCenter = Vector2.Lerp(_s.FromCenter, _s.NextCenter, t);
            _s.CurRadius = _s.FromRadius + (_s.NextRadius - _s.FromRadius) * t;
        }
        // Real seconds to the next change: the shrink's start while waiting, its end while shrinking.
        _s.SecondsToNext = _s.Final ? 0f : ((_s.Shrinking ? _s.ShrinkEnd : _s.ShrinkStart) - now) / _s.Speed;
    }

    void StartPhase(int phase, float start)
    {
        _s.Phase = phase;
        _s.Final = phase >= Radii.Length - 1;
        _s.Dps = DpsOf[Math.Min(phase, DpsOf.Length - 1)];
        _s.PhaseStart = start;
        _s.FromCenter = _s.CurCenter; _s.FromRadius = _s.CurRadius;
        if (_s.Final)
        {
            // The last circle closes no further.
            _s.NextCenter = _s.CurCenter; _s.NextRadius = _s.CurRadius;
            _s.ShrinkStart = _s.ShrinkEnd = start;
            return;
        }
        float len = _phaseLen[phase];
        _s.ShrinkStart = start + len * WaitShare;
        _s.ShrinkEnd = start + len;
        _s.NextRadius = _s.CurRadius * Radii[phase + 1] / Radii[phase];
        _s.NextCenter = NextCentre(_s.CurCenter, _s.CurRadius - _s.NextRadius);
    }

    /// <summary>A centre for the next circle that keeps it inside the current one, on land when
    /// one of a few tries finds land.</summary>
    Vector2 NextCentre(Vector2 c, float slack)
    {
        Vector2 pick = c;
        for (int i = 0; i < 12; i++)
        {
            float a = _rng.Next() * MathF.Tau, d = slack * MathF.Sqrt(_rng.Next());
            pick = c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * d;
            if (_map.IsLand(pick.X, pick.Y)) return pick;
        }
        return pick;
    }
}

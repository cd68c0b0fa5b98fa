using System.Numerics;

namespace DorviTec.Combat;

/// <summary>
/// Limits how far back the server rewinds targets for a shot. The rewind may not exceed the
/// shooter's round trip plus the client's interpolation lead and queue slack plus a fixed margin,
/// capped by a caller-supplied maximum.
/// </summary>
public sealed class LagCompensation
{
    /// Client interpolation lead and receive-queue slack, in 30Hz ticks.
    public const float ClientInterpTicks = 3.5f;
    public const float QueueSlackTicks = 1.5f;
    /// Extra cushion added to every rewind.
    public const float MarginMs = 50f;
    /// Smoothed round trip: rises at once, falls at ReleaseMsPerSecond.
    public float RttMs { get; private set; }
    private const float ReleaseMsPerSecond = 40f;
    /// <summary>
    /// Rises at once, falls at 40 ms per second: from 200 to 100, one second later it reads 160.
    /// </summary>
    public void Sample(float rttMs, float dt) =>
        RttMs = rttMs >= RttMs ? rttMs : MathF.Max(rttMs, RttMs - ReleaseMsPerSecond * dt);

    public static uint MaxRewindTicks(float rttMs, int capMs)
    {
        // At 100 ms round trip: 100 + 5 ticks (166.7 ms) + 50 = 316.7 ms, truncated to 9 ticks.
        // Negative round trips count as 0.
        float capped = MathF.Min(capMs, MathF.Max(0, rttMs) + (ClientInterpTicks + QueueSlackTicks) * 1000f / 30f + MarginMs);
        return (uint)MathF.Max(0, capped * 30f / 1000f);
    }

    /// <summary>Server rewind for a fired shot: the distance back to the tick the shooter saw,
    /// limited by MaxRewindTicks. A missing view tick or one ahead of `now` gets no rewind.</summary>
    public static uint Clamp(uint now, uint viewTick, float rttMs, int capMs)
    {
        // Tick 0 means the shooter sent no view tick.
        if (viewTick == 0 || viewTick > now) return 0;
        return Math.Min(now - viewTick, MaxRewindTicks(rttMs, capMs));
    }
}

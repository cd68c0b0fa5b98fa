namespace DorviTec.Combat;

/// Shared fire-rate timing for server and client.
public static class FireTiming
{
    public const double Slack = 1e-4;
    /// <summary>
    /// Accepts a shot up to .1 ms early to absorb rounding.
    /// </summary>
    public static bool Ready(double now, double next) => now >= next - Slack;
    /// Next allowed shot. While the shot arrives close to its slot the cadence stays anchored to the
    /// slot; otherwise it restarts from `now` so a wait can never bank shots.
    public static double Next(double next, double now, float delay)
    {
        double overdue = now - next;
        // With next 1.0 and delay .1, a shot at 1.02 sets 1.1, while a shot at 1.05 sets 1.15.
        return overdue is >= -.0001 and < 0.033233335071802136 ? next + delay : now + delay;
    }
}

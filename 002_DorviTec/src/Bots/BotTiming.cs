/*
 * Sums elapsed Stopwatch ticks per decision stage and counts bot ticks, so each stage can be shown
 * as mean microseconds per bot tick. A caller takes Start, charges the elapsed time to a stage
 * with Add, and calls Tick once per bot tick. Peek formats the means, and Report also clears the
 * counters.
 */
#nullable disable
using System.Diagnostics;

namespace DorviTec.Bots;

// Per-stage stopwatch for the decision costs.
public static class BotTiming
{
    /// <summary>
    /// One slot per stage, BotStage.Total (charged once per whole bot tick) included.
    /// </summary>
    static readonly long[] _t = new long[(int)BotStage.Count];
    static long _ticks;

    public static long Start() => Stopwatch.GetTimestamp();

    public static void Add(BotStage s, long start)
        => System.Threading.Interlocked.Add(ref _t[(int)s], Stopwatch.GetTimestamp() - start);

    public static void Tick() => System.Threading.Interlocked.Increment(ref _ticks);

    // microseconds per bot tick, mean since the last reset
    public static double Us(BotStage s)
    {
        long n = System.Threading.Interlocked.Read(ref _ticks);
        // Zero ticks gives 0 instead of a division by zero. Otherwise 2,000 raw ticks at a
        // frequency of 10,000,000 over 100 bot ticks gives 2 µs.
        return n == 0 ? 0 : _t[(int)s] * 1e6 / Stopwatch.Frequency / n;
    }

    public static void Reset()
    {
        for (int i = 0; i < _t.Length; i++) System.Threading.Interlocked.Exchange(ref _t[i], 0);
        System.Threading.Interlocked.Exchange(ref _ticks, 0);
    }

    public static string Report()
    {
        var report = Peek();
        Reset();
        return report;
    }

    public static string Peek()
    {
        double ticks = Us(BotStage.Total);
        double named = 0;
        var parts = new System.Collections.Generic.List<string>();
        foreach (var (s, name) in new[] { (BotStage.Scan, "scan"), (BotStage.Inventory, "inv"), (BotStage.LootPick, "pick"), (BotStage.NavSearch, "nav"),
                                          (BotStage.LongRoute, "route"), (BotStage.Fight, "fight"), (BotStage.Craft, "craft"), (BotStage.Health, "health"), (BotStage.Floors, "floors") })
        {
            double us = Us(s); named += us; parts.Add($"{name} {us:F1}");
        }
        // "other" is the Total mean minus the listed stages, which is time charged to Total but to
        // no named stage.
        return $"think us/bot-tick {ticks:F1} ({string.Join(", ", parts)}, other {ticks - named:F1})";
    }
}

/// <summary>Per-frame sample log: t, ms, gpu ms, cpu ms, draws, objs, prims, vramMb, segment.</summary>
namespace DorviTec.Bench;

/// <summary>
/// Keeps one sample per frame across parallel lists, and Count reads Ms; Add appends to every list
/// at once, so writing to a single list directly leaves the lists at different lengths.
/// </summary>
public sealed class BenchFrames {
    public readonly List<float> T = new(), Ms = new(), Gpu = new(), Cpu = new();
    public readonly List<int> Draws = new(), Objs = new(), Prims = new(), Vram = new();
    public readonly List<short> Seg = new();
    public int Count => Ms.Count;
    public void Add(float t, float ms, float gpu, float cpu, int draws, int objs, int prims, int vramMb, int seg) {
        T.Add(t); Ms.Add(ms); Gpu.Add(gpu); Cpu.Add(cpu);
        Draws.Add(draws); Objs.Add(objs); Prims.Add(prims); Vram.Add(vramMb); Seg.Add((short)seg);
    }
    /// <summary>Synthetic frames for self-tests / stats math — deterministic, no GPU.</summary>
    public static BenchFrames Synthetic(double seconds, double avgMs, int segments, int seed = 1) {
        var f = new BenchFrames();
        // A fixed seed gives the same frame sequence on every run.
        var rnd = new Random(seed);
        double t = 0; int i = 0;
        while (t < seconds) {
            // Frame time is avgMs times a uniform factor from 0.85 to 1.15, times a slow swing of
            // up to 15 percent that repeats every 40π seconds, about 126 s.
            double ms = avgMs * (0.85 + 0.3 * rnd.NextDouble()) * (1.0 + 0.15 * Math.Sin(t / 20.0));
            // Frames 500, 1497, 2494 and so on take four times their normal time.
            if (i % 997 == 500) ms *= 4; // a few spikes
            t += ms / 1000; i++;
            // GPU time is 70% and CPU time 25% of ms; the segment is t/seconds*segments clamped to
            // segments-1, e.g. seconds 60, segments 3, t 30 gives 1.5, truncated to 1.
            f.Add((float)t, (float)ms, (float)(ms * 0.7), (float)(ms * 0.25), 2000 + rnd.Next(800), 3000 + rnd.Next(500), 4000000, 3000 + (int)(t * 2), (int)Math.Min(segments - 1, t / seconds * segments));
        }
        return f;
    }
}

using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviTec.Bench;

/// <summary>The benchmark score and the text report of a run.</summary>
public static class BenchScore
{
    // A fixed reference for sixty frames a second, so the number moves only with the work.
    public const double ReferenceFps = 60.0;

    /// <summary>The harness is part of the build: a paper that measured a different path in its
    /// legs is no benchmark, so each harness version carries its own id (bench_spec.md).</summary>
    public static string BuildId => $"rrbench{BenchPlan.BenchVersion}/p{BenchPlan.PathVersion}/{BenchPlan.PathHash}";

    /// <summary>The score of one run: the average frame rate weighed 0.7 and the 1% low weighed
    /// 0.3, where sixty frames a second scores a thousand. Zero when a run never drew a frame
    /// (bench_spec.md).</summary>
    public static int Of(long avgUs, long low1Us)
    {
        // A zero or negative time would divide by zero below, so such a run scores zero.
        if (avgUs <= 0 || low1Us <= 0)
            return 0;
        // Rounds half up to a whole number. Example: 16,667 µs average (60 fps) and 33,333 µs 1%
        // low (30 fps) give 0.7·60 + 0.3·30 = 51, and 51·1000/60 = 850.
        return (int)Math.Floor(1000.0 * (0.7 * (1e6 / avgUs) + 0.3 * (1e6 / low1Us)) / ReferenceFps + 0.5);
    }

    // The size bands a machine is sorted into: each band is the pixel count it would be asked to
    // draw, and a window between two bands falls into the one whose count its own is the nearest
    // to on a log scale (blueprint_pc_health.md).
    /// <summary>The size bands, smallest first: the name shown, and the pixel count it stands for
    /// (blueprint_pc_health.md).</summary>
    private static readonly (string Name, long Px)[] Classes =
    [
        ("720", 1280L * 720), ("1080", 1920L * 1080), ("1440", 2560L * 1440),
        ("4K", 3840L * 2160), ("6K", 6016L * 3384),
    ];

    public static IReadOnlyList<string> ResClasses => Classes.Select(c => c.Name).ToArray();

    /// <summary>The class a resolution is cut with in every file the bench writes, so no one has
    /// to compute it: in a build or orientation not listed it is the nearest in pixel count, on a
    /// log scale (blueprint_pc_health.md).</summary>
    public static string ResClass(int w, int h)
    {
        // The long product keeps large sizes from overflowing int. The floor of one keeps the log
        // finite for a zero or negative size, which then falls in the smallest band.
        double lp = Math.Log(Math.Max(1, (long)w * h));
        string best = Classes[0].Name;
        double bestD = double.MaxValue;
        foreach (var (name, px) in Classes)
        {
            double d = Math.Abs(lp - Math.Log(px));
            // The tolerance means a tie keeps the earlier, smaller band. Example: 1600×900 =
            // 1,440,000 px lies ln 1.5625 ≈ 0.45 from the 720 band and ln 1.44 ≈ 0.36 from the
            // 1080 band, so it is sorted as 1080.
            if (d < bestD - 1e-12)
            {
                bestD = d;
                best = name;
            }
        }
        return best;
    }

    /// <summary>Everything the report reads off the recording, in one go (bench_spec.md).</summary>
    public static void Fill(BenchReport r, BenchFrames f, IReadOnlyList<BenchStop> stops)
    {
        // Work in one unit, the millisecond, held as doubles: a recording is handled once, here
        // (bench_spec.md, "What it keeps").
        int n = r.Frames = f.Count;
        // An empty recording sets only Frames to zero. Every other field, the histogram and the
        // segments are left as they were.
        if (n == 0)
            return;
        var ms = f.Ms.Select(x => (double)x).ToArray();
        var sorted = ms.OrderBy(x => x).ToArray();
        double total = ms.Sum();
        r.DurationMs = (long)Math.Round(total);
        double avg = total / n;
        double Worst(double frac) // the average of the slowest frames
        {
            // There is always at least one frame. With 50 frames the 1% low is the single slowest
            // frame; with 1000 frames it is the slowest ten.
            int k = Math.Max(1, (int)Math.Ceiling(n * frac));
            double s = 0;
            for (int i = n - k; i < n; i++)
                s += sorted[i];
            return s / k;
        }
        double low1 = Worst(0.01), low01 = Worst(0.001);
        // Nearest rank rounded down, with no interpolation. With ten frames the 95th percentile is
        // sorted[8].
        double Q(double q) => sorted[Math.Clamp((int)(q * (n - 1)), 0, n - 1)];
        r.AvgUs = (long)Math.Round(avg * 1000);
        r.Low1Us = (long)Math.Round(low1 * 1000);
        r.Low01Us = (long)Math.Round(low01 * 1000);
        r.WorstUs = (long)Math.Round(sorted[^1] * 1000);
        r.AvgFps = Math.Round(1e6 / r.AvgUs, 1);
        r.Low1Fps = Math.Round(1e6 / r.Low1Us, 1);
        r.Low01Fps = Math.Round(1e6 / r.Low01Us, 1);
        r.WorstMs = Math.Round(sorted[^1], 2);
        r.MedianMs = Math.Round(Q(0.5), 2);
        r.P95Ms = Math.Round(Q(0.95), 2);
        r.P99Ms = Math.Round(Q(0.99), 2);
        // Population deviation, divided by n and not n - 1.
        r.StdDevMs = Math.Round(Math.Sqrt(ms.Sum(x => (x - avg) * (x - avg)) / n), 2);
        // Each threshold counts frames strictly above it, so a frame of exactly 50 ms counts only
        // as over 33.
        r.Over33Ms = ms.Count(x => x > 33.3);
        r.Over50Ms = ms.Count(x => x > 50);
        r.Over100Ms = ms.Count(x => x > 100);
        r.Over250Ms = ms.Count(x => x > 250);
        r.Score = Of(r.AvgUs, r.Low1Us);

        // The time histogram: how long the frames of this exact recording took.
        double[] ceil = [0, 1000.0 / 240, 1000.0 / 144, 1000.0 / 120, 1000.0 / 90, 1000.0 / 60, 25, 1000.0 / 30, 50, 100, 250, double.PositiveInfinity];
        r.Histogram.Clear();
        // The bins are half-open [lo, hi) and the last one is open-ended, so every frame of zero
        // or more lands in exactly one bin.
        for (int i = 0; i + 1 < ceil.Length; i++)
        {
            double lo = ceil[i], hi = ceil[i + 1];
            var slice = ms.Where(x => x >= lo && x < hi).ToArray();
            // Bounds are turned into frame rates. The first bin has lo = 0 and reads "over 240
            // fps". The last has no upper bound and reads "under 4 fps". A middle bin from
            // 1000/144 to 1000/120 ms reads "120-144 fps".
            string label = double.IsPositiveInfinity(hi)
                ? "under " + (1000 / lo).ToString("0.#") + " fps"
                : lo == 0 ? "over " + (1000 / hi).ToString("0") + " fps" : (1000 / hi).ToString("0.#") + "-" + (1000 / lo).ToString("0.#") + " fps";
            r.Histogram.Add(new BenchHistBin
            {
                Label = label,
                FromMs = Math.Round(lo, 2),
                ToMs = double.IsPositiveInfinity(hi) ? 99999 : Math.Round(hi, 2),
                Frames = slice.Length,
                PctFrames = Math.Round(100.0 * slice.Length / n, 2),
                PctTime = Math.Round(100.0 * slice.Sum() / total, 2),
            });
        }

        // GPU and the CPU of the engine.
        var gpu = f.Gpu.Where(x => x > 0).Select(x => (double)x).OrderBy(x => x).ToArray();
        // Only positive GPU samples count toward the average and the 95th percentile. If there are
        // none, both are zero.
        r.GpuMs = gpu.Length > 0 ? Math.Round(gpu.Average(), 2) : 0;
        r.GpuMsP95 = gpu.Length > 0 ? Math.Round(gpu[(int)(0.95 * (gpu.Length - 1))], 2) : 0;
        var cpu = f.Cpu.Where(x => x > 0).ToArray();
        r.RenderCpuMs = cpu.Length > 0 ? Math.Round(cpu.Average(), 2) : 0;
        r.Draws = Math.Round(f.Draws.Average(), 0);
        r.DrawsMax = f.Draws.Max();
        r.Objects = Math.Round(f.Objs.Average(), 0);
        r.ObjectsMax = f.Objs.Max();
        r.Primitives = Math.Round(f.Prims.Average(x => x), 0);
        // A peak already held in the report is kept if it is larger.
        r.VramPeakMb = Math.Max(r.VramPeakMb, f.Vram.Max());

        // Checkpoints: the average frame time in each eighth of where the camera is along the
        // path, so a regression is told apart from a plateau. The path is fixed, so the eighths
        // mean the same parts of the field in every run (bench_spec.md).
        double end = f.T[^1];
        var cps = new long[8];
        for (int c = 0; c < 8; c++)
        {
            // The eighths are slices of the time of the last frame. Example: with a last time of
            // 120, eighth 3 covers [45, 60).
            double from = end * c / 8, to = end * (c + 1) / 8;
            double s = 0;
            int k = 0;
            for (int i = 0; i < n; i++)
                if (f.T[i] >= from && (f.T[i] < to || (c == 7 && i == n - 1)))
                {
                    s += ms[i];
                    k++;
                }
            // An eighth with no frames takes the run average, so there are always eight figures.
            cps[c] = k > 0 ? (long)Math.Round(s / k * 1000) : r.AvgUs;
        }
        r.CheckpointsUs = cps;
        // The segments are cleared even when stops is null, so old segments never carry over.
        r.Segments.Clear();

        // The segments of the run, scored the same way over the frames each one covers, so a low
        // spot is found where it is rather than averaged away over the whole count.
        for (int k = 0; k < (stops?.Count ?? 0); k++)
        {
            // A frame belongs to segment k only when its Seg value equals k. Frames with any other
            // value are in no segment.
            var idx = Enumerable.Range(0, n).Where(i => f.Seg[i] == k).ToArray();
            var s = new BenchSegment { Name = stops[k].Name, Kind = stops[k].Kind ?? "", Start = Math.Round(stops[k].SegStart, 1), End = Math.Round(stops[k].SegEnd, 1), Frames = idx.Length };
            if (idx.Length > 0)
            {
                var smallMs = idx.Select(i => ms[i]).OrderBy(x => x).ToArray();
                double total2 = smallMs.Sum();
                // Same rule as the whole run: at least the single slowest frame.
                int onePct = Math.Max(1, (int)Math.Ceiling(smallMs.Length * 0.01));
                double low1Ms = smallMs.Skip(smallMs.Length - onePct).Average();
                s.AvgMs = Math.Round(total2 / smallMs.Length, 2);
                // Frames over total time, which equals 1000 / AvgMs before rounding.
                s.AvgFps = Math.Round(1000.0 * smallMs.Length / total2, 1);
                s.Low1Fps = Math.Round(1000.0 / low1Ms, 1);
                s.WorstMs = Math.Round(smallMs[^1], 1);
                var gpu2 = idx.Select(i => f.Gpu[i]).Where(x => x > 0).ToArray();
                s.GpuMs = gpu2.Length > 0 ? Math.Round(gpu2.Average(), 2) : 0;
                var cpu2 = idx.Select(i => f.Cpu[i]).Where(x => x > 0).ToArray();
                s.RenderCpuMs = cpu2.Length > 0 ? Math.Round(cpu2.Average(), 2) : 0;
                s.Draws = Math.Round(idx.Average(i => f.Draws[i]), 0);
                s.Objects = Math.Round(idx.Average(i => f.Objs[i]), 0);
                s.Primitives = Math.Round(idx.Average(i => (double)f.Prims[i]), 0);
                s.VramPeakMb = idx.Max(i => f.Vram[i]);
            }
            r.Segments.Add(s);
        }
    }

    /// <summary>The report a run wrote, as text.</summary>
    public static string Text(BenchReport r)
    {
        var sb = new StringBuilder();
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        void L(string s = "") => sb.AppendLine(s);
        L($"DorviTec benchmark - {r.MapName}  ({r.Build})");
        L($"Run {r.Started} by {r.Player}   nonce {r.Nonce}   path {r.PathSum}");
        L();
        L($"SCORE {r.Score}     average {r.AvgFps:0.0} fps   1% low {r.Low1Fps:0.0} fps   0.1% low {r.Low01Fps:0.0} fps   worst frame {r.WorstMs:0.0} ms");
        L($"Category: {r.Preset} at {r.ResClass}   (render {r.RenderW} x {r.RenderH}, window {r.WindowW} x {r.WindowH} {r.WindowMode}, V-Sync {(r.Vsync ? "on" : "off")}, frame limit {(r.MaxFps > 0 ? r.MaxFps.ToString(ic) : "none")})");
        if (r.Vsync || r.MaxFps > 0)
            L("Note: V-Sync or a frame limit caps the frame rate, so the score is capped too.");
        if (r.VramGuardLevel > 0)
            L($"Note: the video memory ran short and the game lowered the graphics (level {r.VramGuardLevel}) during the run.");
        L();
        L("PC");
        L($"  CPU  {r.Cpu} ({r.CpuThreads} threads){(r.CpuNote.Length > 0 ? "  " + r.CpuNote : "")}");
        L($"  GPU  {r.Gpu} ({r.GpuType}), {r.VramMb} MB, driver {r.GpuDriver}, {r.GpuApi}");
        L($"  OS   {r.Os}, {r.RamMb} MB memory, game {r.GameVersion}");
        // Empty engine fields print fixed default text in place of the value.
        L($"  Engine  {(r.RenderDriver.Length > 0 ? r.RenderDriver : "d3d12 (not recorded)")}, rendering method {(r.RenderMethod.Length > 0 ? r.RenderMethod : "forward_plus")}, render thread {(r.RenderThread.Length > 0 ? r.RenderThread : "safe")}{(r.EngineVersion.Length > 0 ? ", Godot " + r.EngineVersion : "")}");
        L();
        L("Frames");
        L($"  {r.Frames} frames in {r.DurationMs / 1000.0:0.0} s: average {r.AvgUs / 1000.0:0.00} ms, median {r.MedianMs:0.00}, 95th {r.P95Ms:0.00}, 99th {r.P99Ms:0.00}, std dev {r.StdDevMs:0.00}");
        L($"  1% low {r.Low1Us / 1000.0:0.00} ms, 0.1% low {r.Low01Us / 1000.0:0.00} ms, worst {r.WorstMs:0.0} ms; frames over 33 ms {r.Over33Ms}, over 50 ms {r.Over50Ms}, over 100 ms {r.Over100Ms}, over 250 ms {r.Over250Ms}");
        L($"  GPU {r.GpuMs:0.00} ms a frame (95th {r.GpuMsP95:0.00}), render CPU {r.RenderCpuMs:0.00} ms; draw calls {r.Draws:0} (max {r.DrawsMax}), objects {r.Objects:0} (max {r.ObjectsMax}), primitives {r.Primitives / 1e6:0.00} M");
        L($"  video memory peak {r.VramPeakMb} MB, at the end {r.VramEndMb} MB (textures {r.TextureMb} MB, buffers {r.BufferMb} MB)");
        L($"  .NET garbage collector: gen0 {r.GcGen0}, gen1 {r.GcGen1}, gen2 {r.GcGen2}, paused {r.GcPauseMs:0} ms in all; allocated {r.AllocatedMb} MB; heap {r.HeapMb} MB");
        L($"  loading took {r.LoadSeconds:0} s; map prefabs still to place when the run began: {r.PrefabsLeftAtStart}");
        L();
        L("Frame times");
        int barW = 40;
        // Bars are scaled to the fullest bin, which draws 40 marks. Example: with a top bin of
        // 50%, a 25% bin draws 20. The floor of one avoids dividing by zero.
        double maxPct = Math.Max(1, r.Histogram.Count > 0 ? r.Histogram.Max(h => h.PctFrames) : 1);
        foreach (var h in r.Histogram)
            L($"  {h.Label,-16} {h.Frames,7}  {h.PctFrames,6:0.0}% of frames {h.PctTime,6:0.0}% of time  {new string('#', (int)Math.Round(h.PctFrames / maxPct * barW))}");
        L();
        L("Checkpoints (average ms in each eighth of the run): " + string.Join("  ", r.CheckpointsUs.Select(c => (c / 1000.0).ToString("0.00", ic))));
        L();
        L("Main thread (ms a frame): " + string.Join(", ", r.Steps.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value.ToString("0.00", ic))));
        // Names longer than 26 characters are cut so the columns stay aligned.
        string Cut(string s, int e) => s.Length > e ? s[..e] : s;
        L();
        L("Parts of the path (the ground passes first, then the monuments of the high tour)");
        L($"  {"",-26} {"from",6} {"to",6} {"fps",7} {"1% low",7} {"worst",7} {"gpu ms",7} {"cpu ms",7} {"draws",7} {"objects",8} {"vram",6}");
        foreach (var s in r.Segments)
            L($"  {Cut(s.Kind.Length > 0 ? s.Kind.ToUpperInvariant() : s.Name, 26),-26} {s.Start,6:0} {s.End,6:0} {s.AvgFps,7:0.0} {s.Low1Fps,7:0.0} {s.WorstMs,7:0.0} {s.GpuMs,7:0.00} {s.RenderCpuMs,7:0.00} {s.Draws,7:0} {s.Objects,8:0} {s.VramPeakMb,6}");
        L();
        L("Settings");
        foreach (var kv in r.Settings)
            L($"  {kv.Key,-20} {kv.Value}");
        L();
        L("In effect (renderer)");
        foreach (var kv in r.Effective)
            L($"  {kv.Key,-22} {kv.Value}");
        L();
        L("Signature " + r.Signature);
        return sb.ToString();
    }
}

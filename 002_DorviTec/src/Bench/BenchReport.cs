/*
 * Holds the benchmark report and its JSON save format: histogram bins and segments nest inside one
 * BenchReport, which is written and read with snake_case property names, indented output and no
 * property skipped for having a default value. EngineDefaults fills any empty render driver,
 * method and thread fields on a report. BenchEngine turns those three values into display text and
 * a compact key, using d3d12, forward_plus and safe in place of empty or null parts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Report model + the save format (snake_case, version 2).</summary>
namespace DorviTec.Bench;

public sealed class BenchHistBin {
    /// <summary>
    /// Strings default to "" so a new report serializes them as empty strings rather than null.
    /// </summary>
    public string Label { get; set; } = "";
    public double FromMs { get; set; }
    public double ToMs { get; set; }
    public int Frames { get; set; }
    public double PctFrames { get; set; }
    public double PctTime { get; set; }
}

public sealed class BenchSegment {
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public int Frames { get; set; }
    public double AvgFps { get; set; }
    public double Low1Fps { get; set; }
    public double AvgMs { get; set; }
    public double WorstMs { get; set; }
    public double GpuMs { get; set; }
    public double RenderCpuMs { get; set; }
    public double Draws { get; set; }
    public double Objects { get; set; }
    public double Primitives { get; set; }
    public long VramPeakMb { get; set; }
}

public sealed class BenchReport {
    /// <summary>
    /// A JSON document without a "v" property leaves V at its initial 2, equal to CurrentVersion.
    /// </summary>
    public int V { get; set; } = 2;
    public const int CurrentVersion = 2;
    public string Build { get; set; } = "";
    public string MapName { get; set; } = "";
    public long StartedUnix { get; set; }
    public string MapHash { get; set; } = "";
    public string PathSum { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Started { get; set; } = "";
    public int CpuThreads { get; set; }
    public string Player { get; set; } = "";
    public string Cpu { get; set; } = "";
    public string CpuNote { get; set; } = "";
    public string Gpu { get; set; } = "";
    public string GpuVendor { get; set; } = "";
    public string GpuDriver { get; set; } = "";
    public string GpuApi { get; set; } = "";
    public string GpuType { get; set; } = "";
    public long VramMb { get; set; }
    public long RamMb { get; set; }
    public string Os { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public string RenderDriver { get; set; } = "";
    public string RenderMethod { get; set; } = "";
    public string RenderThread { get; set; } = "";
    public string EngineVersion { get; set; } = "";
    public int WindowW { get; set; }
    public int WindowH { get; set; }
    public int RenderW { get; set; }
    public int RenderH { get; set; }
    public int MonitorW { get; set; }
    public int MonitorH { get; set; }
    public string WindowMode { get; set; } = "";
    public bool Vsync { get; set; }
    public int MaxFps { get; set; }
    public string Preset { get; set; } = "";
    public double Scale3D { get; set; }
    public string ResClass { get; set; } = "";
    public string SettingsSig { get; set; } = "";
    public Dictionary<string, string> Settings { get; set; } = new();
    public Dictionary<string, string> Effective { get; set; } = new();
    public int Frames { get; set; }
    public long DurationMs { get; set; }
    public long AvgUs { get; set; }
    public long Low1Us { get; set; }
    public long Low01Us { get; set; }
    public long WorstUs { get; set; }
    public double AvgFps { get; set; }
    public double Low1Fps { get; set; }
    public double Low01Fps { get; set; }
    public double WorstMs { get; set; }
    public double MedianMs { get; set; }
    public double P95Ms { get; set; }
    public double P99Ms { get; set; }
    public double StdDevMs { get; set; }
    public int Over33Ms { get; set; }
    public int Over50Ms { get; set; }
    public int Over100Ms { get; set; }
    public int Over250Ms { get; set; }
    /// <summary>
    /// Collections start empty rather than null, so an unfilled report writes [] or {} for them.
    /// </summary>
    public long[] CheckpointsUs { get; set; } = Array.Empty<long>();
    public List<BenchHistBin> Histogram { get; set; } = new();
    public Dictionary<string, double> Steps { get; set; } = new();
    public int Score { get; set; }
    public double GpuMs { get; set; }
    public double GpuMsP95 { get; set; }
    public double RenderCpuMs { get; set; }
    public double Draws { get; set; }
    public int DrawsMax { get; set; }
    public double Objects { get; set; }
    public int ObjectsMax { get; set; }
    public double Primitives { get; set; }
    public long VramPeakMb { get; set; }
    public long VramEndMb { get; set; }
    public long TextureMb { get; set; }
    public long BufferMb { get; set; }
    public int VramGuardLevel { get; set; }
    public int GcGen0 { get; set; }
    public int GcGen1 { get; set; }
    public int GcGen2 { get; set; }
    public double GcPauseMs { get; set; }
    public long AllocatedMb { get; set; }
    public long HeapMb { get; set; }
    public double LoadSeconds { get; set; }
    public int PrefabsLeftAtStart { get; set; }
    public List<BenchSegment> Segments { get; set; } = new();
    public string Signature { get; set; } = "";

    /// <summary>
    /// Each property name becomes snake_case, e.g. AvgFps is saved as avg_fps, so renaming a
    /// property changes its saved key. NaN and infinity doubles are written and read as the strings
    /// "NaN", "Infinity" and "-Infinity" instead of causing a failure.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// Malformed JSON makes the deserializer throw JsonException.
    /// </summary>
    public static BenchReport FromJson(string s) => JsonSerializer.Deserialize<BenchReport>(s, Json)!;

    /// <summary>
    /// Pairs are joined in enumeration order, so the same settings listed in another order give a
    /// different signature; e.g. a=1 then b=2 gives "a=1;b=2", and no settings give "".
    /// </summary>
    public static string MakeSettingsSig(IEnumerable<KeyValuePair<string, string>> settings)
        => string.Join(";", settings.Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>Fill method/thread defaults + the driver rule (known driver from the GPU API, else windows or unknown OS => d3d12, else vulkan).</summary>
    public BenchReport EngineDefaults() {
        if (RenderDriver.Length == 0) {
            // Takes the first space-separated word of GpuApi, e.g. "Vulkan something" gives
            // "Vulkan".
            var d = (GpuApi ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // A word that lowercases to a name in Drivers is kept in lowercase. Otherwise an Os
            // starting with "windows" in any case, or an empty Os, gives d3d12, e.g. Os "Linux"
            // with an unknown API word gives vulkan.
            RenderDriver = BenchEngine.Drivers.Contains(d.ToLowerInvariant()) ? d.ToLowerInvariant()
                : ((Os ?? "").StartsWith("Windows", StringComparison.OrdinalIgnoreCase) || Os == "" ? "d3d12" : "vulkan");
        }
        // Only empty fields are filled and set values are kept, so a second call changes nothing;
        // returning this lets the call be chained.
        if (RenderMethod.Length == 0) RenderMethod = "forward_plus";
        if (RenderThread.Length == 0) RenderThread = "safe";
        return this;
    }
    /// <summary>
    /// Built fresh on each read and left out of the JSON, so it is never saved.
    /// </summary>
    [JsonIgnore] public string EngineText => BenchEngine.Name(RenderDriver, RenderMethod, RenderThread);
}

/// <summary>The rendering-engine combos the runner switches between.</summary>
public static class BenchEngine {
    /// <summary>
    /// Lowercase names; EngineDefaults matches the lowercased GPU API word against this list.
    /// </summary>
    public static readonly string[] Drivers = { "d3d12", "vulkan", "opengl3", "metal" };
    public static readonly string[] Threads = { "safe", "separate" };
    public static readonly string[] Methods = { "forward_plus", "mobile", "gl_compatibility" };

    /// <summary>
    /// forward_plus is left out of the text because it is the default, e.g.
    /// ("vulkan","mobile","separate") gives "vulkan mobile, separate render thread" and
    /// ("","forward_plus","") gives "d3d12, safe render thread".
    /// </summary>
    public static string Name(string driver, string method, string thread) =>
        $"{(driver is { Length: > 0 } ? driver : "d3d12")}{(method is { Length: > 0 } && method != "forward_plus" ? " " + method : "")}, {(thread is { Length: > 0 } ? thread : "safe")} render thread";
    /// <summary>
    /// Orders parts as driver, thread, then method, unlike Name, e.g.
    /// ("vulkan","mobile","separate") gives "vulkan-separate-mobile" and all-empty input gives
    /// "d3d12-safe".
    /// </summary>
    public static string Key(string driver, string method, string thread) =>
        (driver is { Length: > 0 } ? driver : "d3d12") + "-" + (thread is { Length: > 0 } ? thread : "safe") +
        (method is { Length: > 0 } && method != "forward_plus" ? "-" + method : "");
}

// Benchmark: presets and the score signature.
//
// The payload must be byte for byte what the server recomputes.

using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DorviTec.Bench;

/// <summary>Characters allowed in player / GPU names so the `|`-separated payload cannot be split.</summary>
public static class BenchSign
{
    /// <summary>
    /// Drops control characters and format, surrogate, private-use and unassigned code points, and
    /// turns '|' into '/'. It then trims, cuts to max characters, and trims again so a cut leaves
    /// no trailing space. A null input gives an empty string, and "  a|b" followed by a zero-width
    /// space becomes "a/b". Because surrogates are dropped, every kept character is a single UTF-16
    /// unit, so the cut cannot split a pair.
    /// </summary>
    public static string Clean(string s, int max)
    {
        var sb = new StringBuilder();
        foreach (char c in s ?? "")
        {
            if (char.IsControl(c)) continue;
            var cat = char.GetUnicodeCategory(c);

            // Reject format, surrogate, private-use and unassigned characters.
            if (cat == System.Globalization.UnicodeCategory.Format ||
                cat == System.Globalization.UnicodeCategory.Surrogate ||
                cat == System.Globalization.UnicodeCategory.PrivateUse ||
                cat == System.Globalization.UnicodeCategory.OtherNotAssigned) continue;
            // A player name may not carry the payload delimiter.
            sb.Append(c == '|' ? '/' : c);
        }

        string t = sb.ToString().Trim();
        return t.Length > max ? t[..max].Trim() : t;
    }

    /// <summary>The bytes that are signed - byte for byte what the server recomputes before it believes us.</summary>
    public static string Payload(BenchReport r)
    {
        var ic = CultureInfo.InvariantCulture;

        // v1's fields are produced in that version's order and by that version's encoding, so the MAC of a v1 report still verifies.
        string[] v1 = PayloadV1(r);

        // A report below version 2 signs exactly the 27 v1 fields, so older signatures still
        // verify.
        if (r.V < 2) return string.Join("|", v1);

        // Version 2 and later append a "v" tag with the version number and four render strings. A
        // null string is written as empty, so the field count stays at 32.
        return string.Join("|", v1.Concat(["v" + r.V.ToString(ic), r.RenderDriver ?? "", r.RenderMethod ?? "", r.RenderThread ?? "", r.EngineVersion ?? ""]));
    }

    private static string[] PayloadV1(BenchReport r)
    {
        var ic = CultureInfo.InvariantCulture;

        // The field order and invariant-culture formatting fix the byte layout whatever the
        // machine's locale. The checkpoint list is comma-joined inside one field, so it adds no
        // '|' separators.
        return
        [
            "rrbench1", r.Build, r.MapHash, r.PathSum, r.Nonce, r.StartedUnix.ToString(ic),
            r.Player, r.Cpu, r.Gpu, r.WindowW.ToString(ic), r.WindowH.ToString(ic), r.RenderW.ToString(ic), r.RenderH.ToString(ic),
            r.Preset, r.ResClass, r.Vsync ? "1" : "0", r.MaxFps.ToString(ic), r.SettingsSig,
            r.Frames.ToString(ic), r.DurationMs.ToString(ic), r.AvgUs.ToString(ic), r.Low1Us.ToString(ic), r.Low01Us.ToString(ic), r.WorstUs.ToString(ic), r.Score.ToString(ic),
            string.Join(",", r.CheckpointsUs.Select(c => c.ToString(ic))),
            r.VramGuardLevel.ToString(ic),
        ];
    }

    /// <summary>
    /// Computes HMAC-SHA256 over the UTF-8 payload and writes it as 64 lowercase hex characters.
    /// </summary>
    public static string Mac(BenchReport r, byte[] key) =>
        Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(Payload(r)))).ToLowerInvariant();

    public static void Sign(BenchReport r, byte[] key) => r.Signature = Mac(r, key);

    public static bool Verify(BenchReport r, byte[] key)
    {
        // Rejects any signature that is not 64 characters long before hashing, then compares in
        // fixed time. Since Mac emits lowercase hex, an uppercase signature fails.
        return r.Signature is { Length: 64 } s && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(r.Signature), Encoding.ASCII.GetBytes(Mac(r, key)));
    }

    /// <summary>
    /// Takes 16 bytes from the cryptographic random generator and writes them as 32 lowercase hex
    /// characters.
    /// </summary>
    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}

public static class BenchPresets
{
    public sealed record Preset(
        string Name,
        float RenderScale,
        int AntiAliasing,
        int Shadows,
        bool AmbientOcclusion,
        bool Bloom,
        bool Fog,
        int Grass,
        float ViewDistance,
        int MapDetail);

    /// <summary>
    /// Classify checks these in order and returns the first within tolerance. High and Ultra differ
    /// only in anti-aliasing, view distance and map detail.
    /// </summary>
    public static readonly Preset[] All =
    {
        new("Very Low", 0.60f, 0, 0, false, false, true, 0, 800f, 0),
        new("Low", 0.75f, 0, 1, false, false, true, 1, 1000f, 1),
        new("Medium", 1.00f, 1, 2, false, true, true, 2, 1600f, 2),
        new("High", 1.00f, 3, 3, true, true, true, 3, 2400f, 3),
        new("Ultra", 1.00f, 4, 3, true, true, true, 3, 3500f, 4),
    };

    /// <summary>
    /// Six entries: the five preset names followed by "Custom". "Custom" has no Preset, so
    /// Get("Custom") returns null.
    /// </summary>
    public static readonly string[] Names = All.Select(p => p.Name).Append("Custom").ToArray();

    /// <summary>
    /// Exact, case-sensitive name match; returns null when nothing matches.
    /// </summary>
    public static Preset? Get(string name) => All.FirstOrDefault(p => p.Name == name);

    /// <summary>
    /// Render scale may differ by under 0.01 and view distance by under 1, while every other
    /// setting must match exactly. For example, scale 0.755 and view distance 1000.5 with Low's
    /// other values return "Low". Changing grass alone returns "Custom".
    /// </summary>
    public static string Classify(float renderScale, int aa, int shadows, bool ao, bool bloom, bool fog, int grass, float viewDistance, int mapDetail)
    {
        foreach (var p in All)
            if (MathF.Abs(p.RenderScale - renderScale) < 0.01f &&
                p.AntiAliasing == aa && p.Shadows == shadows && p.AmbientOcclusion == ao &&
                p.Bloom == bloom && p.Fog == fog && p.Grass == grass &&
                MathF.Abs(p.ViewDistance - viewDistance) < 1f && p.MapDetail == mapDetail)
                return p.Name;
        return "Custom";
    }
}

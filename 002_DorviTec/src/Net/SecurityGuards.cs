using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using LiteNetLib.Utils;
using DorviTec.Items;

namespace DorviTec.Net;

/// <summary>Per-source token bucket for unauthenticated datagrams.</summary>
public sealed class RateBucket
{
  /// <summary>
  /// Tokens refill continuously at _rate per second up to _burst, and each allowed datagram spends
  /// one.
  /// </summary>
  private readonly double _rate, _burst;
  private readonly Dictionary<string, (double tokens, double at)> _b = new();
  private int _pruneAt = 4096;
  public RateBucket(double perSecond, double burst) { _rate = perSecond; _burst = burst; }
  public int Count => _b.Count;
  public bool Allow(string key, double now)
  {
    // Amortized sweep: prune only once the table has grown past the last threshold, not on every packet.
    if (_b.Count >= _pruneAt) Prune(now);
    // A key not yet seen starts full. For example, with rate 2 and burst 5, a key left at 0 tokens
    // holds 3 tokens 1.5 s later. Math.Max(0, ...) stops a clock that steps backwards from
    // draining tokens.
    double tokens = _b.TryGetValue(key, out var e) ? Math.Min(_burst, e.tokens + Math.Max(0, now - e.at) * _rate) : _burst;
    bool ok = tokens >= 1;
    // A refused datagram still stores the refilled amount with the current time, so no credit is
    // lost or counted twice.
    _b[key] = (ok ? tokens - 1 : tokens, now);
    return ok;
  }
  public void Prune(double now)
  {
    // An entry that has refilled to _burst behaves exactly like an unknown key, so dropping it
    // changes no outcome.
    foreach (var k in _b.Where(kv => kv.Value.tokens + Math.Max(0, now - kv.Value.at) * _rate >= _burst).Select(kv => kv.Key).ToList())
      _b.Remove(k);
    if (_b.Count > 65536) _b.Clear(); // attacker with fresh sources must not grow the table
    // The next sweep waits until the table doubles its surviving size, and never starts below
    // 4096.
    _pruneAt = Math.Max(4096, _b.Count * 2);
  }
}

/// <summary>Per-endpoint escalating lock after bad room passwords: 5 free tries, then doubling waits.</summary>
public sealed class FailBackoff
{
  private readonly int _free; private readonly double _maxLock, _forget;
  private readonly Dictionary<string, (int fails, double last, double lockUntil)> _f = new();
  public FailBackoff(int free = 5, double maxLock = 300, double forgetAfter = 3600) { _free = free; _maxLock = maxLock; _forget = forgetAfter; }
  public int Count => _f.Count;
  public bool Locked(string key, double now, out double wait)
  {
    wait = 0;
    if (!_f.TryGetValue(key, out var e)) return false;
    if (now - e.last > _forget) { _f.Remove(key); return false;       } // forgive after quiet hour
    wait = e.lockUntil - now; return wait > 0;
  }
  public void Fail(string key, double now)
  {
    if (_f.Count > 65536) // attacker with fresh endpoints must not grow the table without bound
    {
      // Entries idle for more than 60 s go first; the whole table is cleared only if that is not
      // enough.
      foreach (var k in _f.Where(kv => now - kv.Value.last > 60).Select(kv => kv.Key).ToList()) _f.Remove(k);
      if (_f.Count > 65536) _f.Clear();
    }
    // A missing key yields the default tuple (0, 0, 0), so last == 0 means there is no history.
    _f.TryGetValue(key, out var e);
    if (e.last != 0 && now - e.last > _forget) e.fails = 0;
    int n = e.fails + 1, over = n - _free;
    // The lock lasts 2^(fails beyond _free) seconds, capped at _maxLock. With the defaults the 6th
    // failure locks for 2 s, the 13th for 256 s and the 14th onward for 300 s. The exponent is
    // clamped to 30 before the cap is applied.
    double until = over <= 0 ? 0 : now + Math.Min(_maxLock, Math.Pow(2, Math.Min(over, 30)));
    _f[key] = (n, now, until);
  }
  public void Success(string key) => _f.Remove(key); // never lock the person who just typed it right
}

public static class TextGuard
{
  /// <summary>Display strings cross sockets, logs and terminals: printable Unicode only. Variation selectors, tags, blank fillers and Cf format marks drop too — they are invisible and let one avatar forge another name.</summary>
  public static string Clean(string s)
  {
    if (string.IsNullOrEmpty(s)) return "";
    var b = new StringBuilder(s.Length);
    for (int i = 0; i < s.Length; i++)
    {
      char c = s[i];
      if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
      {
        // The pair is read as one code point, and i++ consumes the low surrogate.
        int cp = char.ConvertToUtf32(c, s[i + 1]); i++;
        // U+E0000–U+E0FFF holds the tag characters and the supplementary variation selectors.
        if (cp is not (>= 0xE0000 and <= 0xE0FFF)) b.Append(c).Append(s[i]); // astral tags and variation selectors are invisible forgery too
        continue;
      }
      if (char.IsSurrogate(c) || char.IsControl(c) || Invisible(c)) continue; // lone surrogates break UTF-8 encoding, which zeroes all display strings downstream
      b.Append(c);
    }
    // Trimming runs after filtering, so whitespace left exposed by removed characters is dropped
    // too.
    return b.ToString().Trim();
  }
  /// <summary>Format marks, variation selectors and blank filler characters: visible characters only.</summary>
  private static bool Invisible(char c)
      => char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format ||
           c is >= '\uFE00' and <= '\uFE0F' or '\u034F' or '\u115F' or '\u1160' or '\u17B4' or '\u17B5' or >= '\u180B' and <= '\u180F' or '\u2800' or '\u3164' or '\uFFA0';
  /// <summary>Never collide an active name with another avatar: steam names are not unique and chat routing keys are. Returns the first non-colliding variant.</summary>
  public static string UniqueName(string name, Func<string, bool> taken, int maxLen = 24)
  {
    if (!taken(name)) return name;
    for (int n = 2; n < 2000; n++)
    {
      // Keep room for the suffix inside the display budget: "Bob (42)" must stay recognisably Bob, not the tail "(42)".
      string suffix = $" ({n})";
      // With maxLen 24 and the 5-char suffix " (42)", a 22-char name is cut to 19 chars, giving
      // exactly 24.
      string baseName = name.Length + suffix.Length > maxLen ? name[..Math.Max(0, maxLen - suffix.Length)].TrimEnd() : name;
      if (!taken(baseName + suffix)) return baseName + suffix;
    }
    // Once every variant up to " (1999)" is taken, the original name is returned unchanged.
    return name;
  }

  /// Bare filename only — no separators, no traversal, no ADS/device prefixes.
  public static bool BareFileName(string s)
      => !string.IsNullOrWhiteSpace(s) && s.Length <= 128
      && s.IndexOfAny(new[] { '/', '\\', ':', '\0' }) < 0
      && !s.Contains("..") && s.Trim('.', ' ').Length > 0;
}

/// <summary>Map advertisement shared by server and client: validates the advertised hashes and sizes. One implementation so both ends agree on what is valid.</summary>
public static class MapAnnounce
{
  public const string Procedural = "procedural"; // stock map family: the client regenerates it instead of downloading it
  /// <summary>Upper bounds on advertised map and sidecar file sizes.</summary>
  public const long MaxMapBytes = 16L << 30;
  /// <summary>
  /// 512 MiB.
  /// </summary>
  public const long MaxFileBytes = 512L << 20;
  public const int MinProceduralSize = 100;
  public const int MaxProceduralSize = 8192;

  /// <summary>
  /// Only lowercase hex is accepted, which matches the lowercased output of MatchesSha1.
  /// </summary>
  public static bool IsSha1(string s) => s is { Length: 40 } h && h.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
  public static bool ValidMapHash(string s) => s == Procedural || IsSha1(s);
  public static bool ValidSidecar(string hash, long bytes)
      => bytes is >= 0 and <= MaxFileBytes && (bytes == 0 ? (string.IsNullOrEmpty(hash) || IsSha1(hash)) : IsSha1(hash));
  public static bool ValidMapBytes(long bytes) => bytes is >= 0 and <= MaxMapBytes;
  public static bool ValidProceduralSize(int size) => size is >= MinProceduralSize and <= MaxProceduralSize;
  public static bool MatchesSha1(byte[] data, string hash) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant() == hash;
}

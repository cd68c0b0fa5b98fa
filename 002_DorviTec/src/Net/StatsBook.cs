using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiteNetLib.Utils;

namespace DorviTec.Net;

/// <summary>Lifetime record per account.</summary>
public sealed class StatsEntry
{
  public string Name { get; set; } = "";
  public int Matches { get; set; }
  public int Wins { get; set; }
  public int Kills { get; set; }
  public int PlayerKills { get; set; }
  public int Deaths { get; set; }
  public int Headshots { get; set; }
  public double Damage { get; set; }
  public double LongestKill { get; set; }
  public double SecondsPlayed { get; set; }
  public int BestPlacement { get; set; } = 999;
  public DateTime LastSeen { get; set; }
  /// <summary>Per-account change marker, bumped on every recorded match.</summary>
  public long Rev { get; set; }
  /// <summary>Revision already accepted by the remote ledger. Absent in older local files, so existing stats report once.</summary>
  public long ReportedRev { get; set; }
}

/// <summary>One member's per-match tally.</summary>
public sealed class MatchLine
{
  public string Id = "", Name = "";
  public int Kills, PlayerKills, Deaths, Headshots, Placement;
  public double Damage, LongestKill;
  public double Joined, LeftAt = -1; // LeftAt<0 while still in
}

/// <summary>Lifetime stats per account, persisted as JSON. Counters saturate instead of wrapping.</summary>
public class StatsBook
{
  /// <summary>
  /// This is a private field, so it is not written to JSON and LoadFrom sets it after
  /// deserializing.
  /// </summary>
  private string _path;

  /// <summary>
  /// A negative increment counts as zero, so counters never go down. The sum is taken in long and
  /// clamped, so int.MaxValue - 1 plus 5 gives int.MaxValue.
  /// </summary>
  private static int Add(int a, int b) { long s = (long)a + Math.Max(0, b); return s > int.MaxValue ? int.MaxValue : (int)s; }

  public void Record(MatchLine m, double matchEnd)
  {
    // A line without an account id is ignored.
    if (string.IsNullOrEmpty(m.Id)) return;
    if (!Players.TryGetValue(m.Id, out var e)) Players[m.Id] = e = new StatsEntry();
    if (!string.IsNullOrEmpty(m.Name)) e.Name = m.Name;
    e.Matches = Add(e.Matches, 1);
    if (m.Placement == 1) e.Wins = Add(e.Wins, 1);
    e.Kills = Add(e.Kills, m.Kills); e.PlayerKills = Add(e.PlayerKills, m.PlayerKills);
    e.Deaths = Add(e.Deaths, m.Deaths); e.Headshots = Add(e.Headshots, m.Headshots);
    e.Damage += Math.Max(0, m.Damage); e.LongestKill = Math.Max(e.LongestKill, m.LongestKill);
    // Play time runs from joining to leaving, or to matchEnd for anyone still in. A negative span
    // counts as zero.
    e.SecondsPlayed += Math.Max(0, (m.LeftAt >= 0 ? m.LeftAt : matchEnd) - m.Joined);
    // A placement of zero or below leaves the best unchanged, and the 999 default means no
    // placement has been recorded yet.
    if (m.Placement > 0) e.BestPlacement = Math.Min(e.BestPlacement, m.Placement);
    e.LastSeen = DateTime.UtcNow;
    // Rev moves past ReportedRev, so the entry is reported again.
    e.Rev++;
  }

  public Dictionary<string, StatsEntry> Players { get; set; } = new();

  /// <summary>Missing file is first run; corrupt file is reported and preserved as a .corrupt copy.</summary>
  public static StatsBook LoadFrom(string path, out string? problem)
  {
    problem = null; StatsBook book = null;
    try
    {
      if (File.Exists(path))
        book = JsonSerializer.Deserialize<StatsBook>(File.ReadAllText(path));
    }
    catch (Exception ex) { problem = ex.Message; try { File.Copy(path, path + ".corrupt", overwrite: true); } catch { } }
    // A missing file, or a file holding JSON null, gives an empty book.
    book ??= new StatsBook();
    book._path = path;
    return book;
  }

  /// <summary>Write-to-temp, flush to disk, atomic rename. A crash or full disk must never truncate the lifetime ledger.</summary>
  public string? SaveAtomic()
  {
    try
    {
      // GetFullPath lets a bare relative file name resolve to the working directory instead of an
      // empty directory name.
      string dir = Path.GetDirectoryName(Path.GetFullPath(_path)); // GetDirectoryName("x.json") is "": absolute bare filenames must not die in the catch
      if (dir is not null) Directory.CreateDirectory(dir);
      // The temp file sits beside the target, so the move is a rename on the same volume.
      string tmp = _path + ".tmp";
      using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        JsonSerializer.Serialize(stream, this, new JsonSerializerOptions { WriteIndented = true });
        // The data reaches the disk before the rename makes it visible.
        stream.Flush(flushToDisk: true);
      }
      File.Move(tmp, _path, overwrite: true);
      return null;
    }
    catch (Exception ex) { return ex.Message; }
  }

  public const int MaxPublicName = 24;

  /// <summary>The account id is Steam's id; published rows carry this hash instead so the raw id does not leak.</summary>
  public static string PublicId(string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("dorvitec-leaderboard-v1:" + id))).Substring(0, 20).ToLowerInvariant();

  public enum Sort : byte { Kills, Wins, KillDeath, Damage, Longest }
  public List<KeyValuePair<string, StatsEntry>> Ranked(Sort sort) => (sort switch
  {
    Sort.Wins => Players.OrderByDescending(kv => kv.Value.Wins).ThenByDescending(kv => kv.Value.Kills),
    Sort.KillDeath => Players.OrderByDescending(kv => Kd(kv.Value)).ThenByDescending(kv => kv.Value.Kills),
    Sort.Damage => Players.OrderByDescending(kv => kv.Value.Damage),
    Sort.Longest => Players.OrderByDescending(kv => kv.Value.LongestKill),
    _ => Players.OrderByDescending(kv => kv.Value.Kills).ThenByDescending(kv => kv.Value.Wins),
  }).ToList();
  /// <summary>
  /// Zero deaths count as one, so 7 kills with 0 deaths gives 7.0.
  /// </summary>
  public static double Kd(StatsEntry e) => e.Kills / (double)Math.Max(1, e.Deaths);
}

/// <summary>A leaderboard page plus the requester's own standing beyond the page they are shown.</summary>
public sealed class Leaderboard
{
  public const int MaxRows = 100;
  public StatsBook.Sort Sort;
  public int TotalPlayers;
  public readonly List<Row> Rows = new();
  /// <summary>The requester's own row; null when they have none.</summary>
  public Row? Me;
  public sealed class Row
  {
    public int Rank, Matches, Wins, Kills, PlayerKills, Deaths, Headshots;
    public string Name = "";
    public int Seconds;
    public float Damage, Longest;
  }
  static void Put(NetDataWriter w, Row r)
  {
    w.Put(r.Rank); w.Put(r.Name ?? ""); w.Put(r.Matches); w.Put(r.Wins);
    w.Put(r.Kills); w.Put(r.PlayerKills); w.Put(r.Deaths); w.Put(r.Headshots);
    w.Put(r.Seconds); w.Put(r.Damage); w.Put(r.Longest);
  }
  static Row Get(NetDataReader r) => new()
  {
    Rank = r.GetInt(), Name = r.GetString(64), Matches = r.GetInt(), Wins = r.GetInt(),
    Kills = r.GetInt(), PlayerKills = r.GetInt(), Deaths = r.GetInt(), Headshots = r.GetInt(),
    Seconds = r.GetInt(), Damage = r.GetFloat(), Longest = r.GetFloat(),
  };
  public void Write(NetDataWriter w)
  {
    // Read starts after this tag byte, so the caller consumes it before dispatching.
    w.Put((byte)132);
    w.Put((byte)Sort); w.Put(TotalPlayers);
    // The count byte and the loop below share the MaxRows cap, and 100 fits in a byte.
    w.Put((byte)Math.Min(Rows.Count, MaxRows));
    for (int i = 0; i < Rows.Count && i < MaxRows; i++) Put(w, Rows[i]);
    w.Put(Me is not null);
    if (Me is not null) Put(w, Me);
  }
  /// <summary>Row count is bounded by the same MaxRows the writer itself caps at.</summary>
  public static Leaderboard Read(NetDataReader r)
  {
    var b = new Leaderboard
    {
      Sort = (StatsBook.Sort)r.GetByte(),
      TotalPlayers = r.GetInt(),
    };
    int n = r.GetByte();
    if (n > MaxRows) n = MaxRows;
    for (int i = 0; i < n; i++) b.Rows.Add(Get(r));
    if (r.GetBool()) b.Me = Get(r);
    return b;
  }
}

/// <summary>Signed JSON stats report for a remote ledger.</summary>
public static class StatsReport
{
  public const int MaxPlayersPerReport = 200;
  public static string Sign(string key, long unixSeconds, string nonce, string body)
  {
    using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
    // The receiver must rebuild the exact same bytes: seconds, newline, nonce, newline, body.
    return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{unixSeconds}\n{nonce}\n{body}"))).ToLowerInvariant();
  }
  public static string Json(string serverName, IEnumerable<KeyValuePair<string, StatsEntry>> entries)
      => JsonSerializer.Serialize(new
      {
        server = serverName,
        players = entries.Select(kv => new
        {
          id = StatsBook.PublicId(kv.Key), name = kv.Value.Name, matches = kv.Value.Matches,
          wins = kv.Value.Wins, kills = kv.Value.Kills, playerKills = kv.Value.PlayerKills,
          deaths = kv.Value.Deaths, headshots = kv.Value.Headshots,
          damage = Math.Round(kv.Value.Damage), longestKill = Math.Round(kv.Value.LongestKill, 1),
          seconds = (long)kv.Value.SecondsPlayed,
        }),
      });
}

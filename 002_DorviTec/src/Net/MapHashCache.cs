using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorviTec.Net;

/// <summary>
/// On-disk SHA1 memo keyed by path + size + mtime. A Facepunch worldseed
/// serves one fixed .map.map, so its 4 GB hash would otherwise run on every
/// join (serialized under the map registry lock) and again on every player's
/// auto-fetch: minutes of server CPU per person, and a ban-wave connect
/// storm would be N copies of it.
///
/// The file sits next to the server's own content (a few lines, snapshot
/// replaced). Only files past <see cref="MinBytes"/> are memoized: hashing
/// the small MOTD files is milliseconds, and persisting their paths would
/// turn this into a trace of everything the server has announced (Library
/// maps live anywhere on disk). An mtime that changed under us is simply
/// re-hashed, so a replaced file can't be announced with a stale hash.
/// </summary>
public static class MapHashCache
{
    /// <summary>
    /// 64 MiB, 67,108,864 bytes.
    /// </summary>
    public const long MinBytes = 64L << 20;
    private const int MaxEntries = 256;

    /// <summary>Replaceable for tests. Null disables persistence (one-shot
    /// CLI modes have nothing to memoize).</summary>
    public static string? FilePath = DefaultPath();

    private static string? DefaultPath()
    {
        try
        {
            // Cache, not ProgramData: the entry is re-derivable (we re-hash)
            // and a loose file there takes the Admin-group grant the content
            // tree relies on.
            var b = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrEmpty(b) ? null : Path.Combine(b, "DorviTec", "map_hashes.txt");
        }
        catch { return null; }
    }

    /// <summary>
    /// Windows paths compare case-insensitively, so keys are folded there and exact elsewhere.
    /// </summary>
    private static string Key(FileInfo fi) => OperatingSystem.IsWindows() ? fi.FullName.ToLowerInvariant() : fi.FullName;

    private static readonly object _lock = new();
    private static Dictionary<string, (long size, long mtime, string sha1)>? _m;
    private static string? _loadedFrom;

    private static void EnsureLoaded()
    {
        // Reloads when FilePath has been swapped, as tests do.
        if (_m != null && _loadedFrom == FilePath) return;
        _m = new(); _loadedFrom = FilePath;
        if (FilePath == null || !File.Exists(FilePath)) return;
        try
        {
            foreach (var line in File.ReadLines(FilePath))
            {
                var f = line.Split('\t');
                // Lines with the wrong field count or a bad hash are skipped. A path containing a
                // tab splits into extra fields and is dropped.
                if (f.Length == 4 && MapAnnounce.IsSha1(f[0]) && long.TryParse(f[1], out long size) && long.TryParse(f[2], out long mt))
                    _m[f[3]] = (size, mt, f[0]);
            }
        }
        catch { /* unreadable cache: hash fresh, rewrite later */ }
    }

    public static bool TryGet(FileInfo fi, out string? hash)
    {
        hash = null;
        if (!fi.Exists || fi.Length < MinBytes) return false;
        lock (_lock)
        {
            EnsureLoaded();
            // Both size and mtime (in ticks) must match exactly, or the file is hashed again.
            if (_m!.TryGetValue(Key(fi), out var e) && e.size == fi.Length && e.mtime == fi.LastWriteTimeUtc.Ticks)
            { hash = e.sha1; return true; }
        }
        return false;
    }

    public static void Put(FileInfo fi, string hash)
    {
        // Refresh so the stored size and mtime are current, not those read when the FileInfo was
        // made.
        fi.Refresh();
        if (!fi.Exists || fi.Length < MinBytes || !MapAnnounce.IsSha1(hash)) return;
        lock (_lock)
        {
            EnsureLoaded();
            // Past 256 entries, entries are dropped until the memo fits.
            _m![Key(fi)] = (fi.Length, fi.LastWriteTimeUtc.Ticks, hash);
            while (_m.Count > MaxEntries) _m.Remove(_m.Keys.First());
            if (FilePath == null) return;
            // A shared temp name raced two probing servers: one deleted the
            // other's file before Move, AFTER their length+timestamp re-check
            // had already passed. Per-process name, atomic replace, and
            // best-effort: a miss is just a re-hash next time.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var tmp = FilePath + "." + Environment.ProcessId + ".tmp";
                File.WriteAllLines(tmp, _m.Select(kv => $"{kv.Value.sha1}\t{kv.Value.size}\t{kv.Value.mtime}\t{kv.Key}"));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch { /* lost a race to another writer: that snapshot will do */ }
        }
    }
}

/*
 * Wraps a StatsBook loaded from disk so that Save writes Players back through it, logging a
 * warning on errors.
 */
using DorviTec.Net;

namespace DorviTec.Server;

/// <summary>Persists StatsBook between launches at the config's stats_file.</summary>
public sealed class Stats : StatsBook
{
    StatsBook _book = null!;
    public static Stats Load(string path)
    {
        var b = LoadFrom(path, out var err);
        if (err != null) Log.Warn($"stats file unreadable ({err}): kept as {path}.corrupt, starting fresh");
        return Copy(b);
    }

    static Stats Copy(StatsBook b) => new() { Players = b.Players, _book = b };

    public void Save()
    {
        // Copies the Players reference back in case it was replaced, before the loaded book saves
        // itself.
        _book.Players = Players;
        var err = _book.SaveAtomic();
        if (err != null) Log.Warn("stats not saved: " + err);
    }
}

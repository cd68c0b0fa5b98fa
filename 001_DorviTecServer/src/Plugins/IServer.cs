using System.Numerics;

namespace DorviTec.Server.Plugins;

/// <summary>
/// The surface plugins get — the server's plugin API. Shaped like Oxide's so plugin code reads
/// the same: Config, timers, commands, chat broadcast.
/// </summary>
public interface IServer
{
    string MapName { get; }
    /// <summary>
    /// Mode and Phase are plain strings, so plugins compare them as text. This interface defines no
    /// fixed set of values for either.
    /// </summary>
    string Mode { get; }
    string Phase { get; }
    double Time { get; }

    /// <summary>Connected players, spectators included.</summary>
    IReadOnlyList<IPlayer> Players { get; }

    /// <summary>Find a player by display name or raw id (partial names match).</summary>
    IPlayer? FindPlayer(string idOrName);

    // --- messaging ---

    /// <summary>Chat line to everyone.</summary>
    void Broadcast(string text);

    /// <summary>The big centre announcement (the in-game alert layer) — to everyone.</summary>
    void Announce(string text);

    /// <summary>Server console log line.</summary>
    void Log(string text);

    /// <summary>Run one game console command as the server (the same language binds and .cfgs use); returns its output.</summary>
    string RunCommand(string command);

    // --- commands, scheduling ---

    /// <summary>Register a chat command bound to the plugin: `name` typed alone or with args. Handler may reply by sending chat.</summary>
    void AddChatCommand(RoyalePlugin owner, string name, Action<IPlayer, string[]> handler);

    /// <summary>Register a server console command bound to the plugin: `name args...` typed in the server console. Handler returns the reply.</summary>
    void AddConsoleCommand(RoyalePlugin owner, string name, Func<string[], string> handler);

    /// <summary>One-shot timer (seconds, simulation time). Runs on the next tick at/after the deadline.</summary>
    void After(RoyalePlugin owner, double seconds, Action action);

    /// <summary>Repeating timer, first fire after `seconds` of simulation time.</summary>
    void Every(RoyalePlugin owner, double seconds, Action action);

    // --- config (Oxide-style JSON: data/<Name>.json, created with defaults from T()) ---

    T Config<T>(RoyalePlugin owner) where T : new();
    /// <summary>
    /// Saving is tied to the owner, as loading is. Pass the same T used with Config&lt;T&gt; so
    /// that the next load reads back the same shape.
    /// </summary>
    void SaveConfig<T>(RoyalePlugin owner, T config);

    /// <summary>Absolute path of the data folder (config/<plugin>/data/…) for a plugin's own files.</summary>
    string DataFolder(RoyalePlugin owner);

    // --- gameplay (same content vocabulary as the game console/API: "give"/"kind:bena" items, "t1"/"t2"/"t3" crates, "bena"/"lada"/"gaz66"/"bmp"/"farm" vehicles) ---

    IReadOnlyList<string> Items { get; }
    void SpawnCrate(string kind, Vector3 position);
    /// <summary>
    /// Yaw is a separate float, not part of the position, and is 0 when left out.
    /// </summary>
    void SpawnVehicle(string type, Vector3 position, float yaw = 0f);
    /// <summary>
    /// Takes only the horizontal x and z. Its result can serve as the Y of the position passed to
    /// SpawnCrate or SpawnVehicle.
    /// </summary>
    float GroundHeight(float x, float z);
}

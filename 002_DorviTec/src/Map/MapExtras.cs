using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;

namespace DorviTec.Map;

/// <summary>
/// A map's extra data beyond terrain and prefabs: loot and vending profiles, NPC spawners and paths,
/// vehicles, events, teleports and I/O records. A map without any carries an empty one.
/// </summary>
public sealed class MapExtras
{
    public readonly List<ExtEntity> Entities = new();
    public readonly List<ExtTeleport> Teleports = new();
    /// <summary>Loot profiles by tag (see <see cref="ProfileTag"/>).</summary>
    public readonly Dictionary<string, ExtLootProfile> Loot = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Vending profiles by tag.</summary>
    public readonly Dictionary<string, ExtVendProfile> Vending = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<ExtNpcSpawner> Npcs = new();
    public readonly List<ExtNpcPath> NpcPaths = new();
    public readonly List<ExtAiZone> AiZones = new();
    public readonly List<ExtVehicle> Vehicles = new();
    public readonly List<ExtApcPath> ApcPaths = new();
    public readonly List<ExtCrateEvent> CrateEvents = new();
    public readonly List<IoRecord> Io = new();
    /// <summary>The kit given on spawn, or null.</summary>
    public ExtLoadout? Loadout;
    /// <summary>The Chinook patrol, or null.</summary>
    public ExtCh47Route? Ch47;

    /// <summary>Whether the map carries anything at all.</summary>
    public bool Any => Entities.Count > 0 || Teleports.Count > 0 || Loot.Count > 0 || Vending.Count > 0
        || Npcs.Count > 0 || NpcPaths.Count > 0 || AiZones.Count > 0 || Vehicles.Count > 0
        || ApcPaths.Count > 0 || CrateEvents.Count > 0 || Io.Count > 0 || Loadout != null || Ch47 != null;

    /// <summary>One line per kind present, for the server log.</summary>
    public string Summary()
    {
        var b = new StringBuilder();
        void Line(string what, int n) { if (n > 0) b.Append(n).Append(' ').Append(what).Append('\n'); }
        Line("entities", Entities.Count);
        Line("teleports", Teleports.Count);
        Line("loot profiles", Loot.Count);
        Line("vending profiles", Vending.Count);
        Line("NPC spawners", Npcs.Count);
        Line("NPC paths", NpcPaths.Count);
        Line("AI zones", AiZones.Count);
        Line("vehicles", Vehicles.Count);
        Line("APC paths", ApcPaths.Count);
        Line("crate events", CrateEvents.Count);
        Line("I/O records", Io.Count);
        if (Loadout != null) b.Append("a loadout\n");
        if (Ch47 != null) b.Append("a CH47 route\n");
        return b.ToString();
    }

    /// <summary>
    /// The profile tag a prefab's category names: the text after its last ':' ("Decor:crates"
    /// gives "crates"). A category without one names no profile and gives "".
    /// </summary>
    public static string ProfileTag(string? category)
    {
        if (string.IsNullOrEmpty(category)) return "";
        int i = category.LastIndexOf(':');
        return i < 0 ? "" : category[(i + 1)..].Trim();
    }

    /// <summary>
    /// Game yaw in radians from a map Euler Y in degrees. The map's z is mirrored, so Unity's
    /// forward (sin y, cos y) becomes (sin y, -cos y), which is this game's forward at -y.
    /// </summary>
    public static float YawOf(float eulerY) => -eulerY * (MathF.PI / 180f);

    /// <summary>The node under <paramref name="key"/>, or null.</summary>
    public static JsonNode? JGet(JsonObject o, string key) => o.TryGetPropertyValue(key, out var n) ? n : null;

    /// <summary>A number, or a string holding one; <paramref name="def"/> otherwise.</summary>
    public static double JNum(JsonObject o, string key, double def)
    {
        if (JGet(o, key) is not JsonValue v) return def;
        if (v.TryGetValue(out double d)) return d;
        return v.TryGetValue(out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
    }

    /// <summary>A string, or "" when absent or not a string.</summary>
    public static string JStr(JsonObject o, string key) =>
        JGet(o, key) is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
}

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DorviTec.Zone;

namespace DorviTec.Server;

/// <summary>
/// Server settings read from JSON under snake_case names. Every property default here is what a key
/// missing from the file gets.
/// </summary>
public sealed class ServerConfig
{
    [JsonPropertyName("server_name")] public string ServerName { get; set; } = "DorviTec Server";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("public")] public bool Public { get; set; } = true;
    [JsonPropertyName("master_url")] public string MasterUrl { get; set; } = "https://master.example/dorvitec/servers.php";
    [JsonPropertyName("port")] public int Port { get; set; } = 28200;
    [JsonPropertyName("query_port")] public int QueryPort { get; set; }   // 0 = game port + 1: the server list's own channel
    /// <summary>
    /// With this set, the lobby countdowns alone never start the match.
    /// </summary>
    [JsonPropertyName("manual_start")] public bool ManualStart { get; set; }   // only the host's start_match starts it, so a deep-linked server waits for people
    [JsonPropertyName("bind_address")] public string BindAddress { get; set; } = "0.0.0.0";
    [JsonPropertyName("max_players")] public int MaxPlayers { get; set; } = 100;
    [JsonPropertyName("min_players")] public int MinPlayers { get; set; } = 2;
    /// <summary>Seconds the host has to start an empty server once someone has joined, before it gives up and goes home.</summary>
    [JsonPropertyName("manual_countdown")] public float ManualCountdown { get; set; } = 10f;
    [JsonPropertyName("mode")] public string Mode { get; set; } = "solo";  // solo, duo, trio, sab, oilrig, payload, dm or ctf: what this server plays by
    [JsonPropertyName("mission")] public string Mission { get; set; } = "";
    [JsonPropertyName("mode_rotation")] public List<string> ModeRotation { get; set; } = new();
    [JsonPropertyName("map")] public string Map { get; set; } = "procedural:3000:1"; // or path to file
    [JsonPropertyName("map_rotation")] public List<string> MapRotation { get; set; } = new();  // seeds or files to cycle through, one per match
    // Assets for connecting clients, per kind.
    [JsonPropertyName("map_url")] public string MapUrl { get; set; } = "";     // render geometry (.objm)
    [JsonPropertyName("map_col_url")] public string MapColUrl { get; set; } = "";  // collision geometry (.objm)
    [JsonPropertyName("map_pop_url")] public string MapPopUrl { get; set; } = "";  // population: prefab placement
    [JsonPropertyName("map_upload_kbps")] public float MapUploadKbps { get; set; }
    [JsonPropertyName("map_upload_match_kbps")] public float MapUploadMatchKbps { get; set; }
    [JsonPropertyName("friendly_fire")] public bool FriendlyFire { get; set; }
    [JsonPropertyName("force_first_person")] public bool ForceFirstPerson { get; set; }
    [JsonPropertyName("radiation")] public bool Radiation { get; set; }
    [JsonPropertyName("day_length_minutes")] public float DayLengthMinutes { get; set; }
    /// <summary>Countdown once the minimum is met and at least one other has joined.</summary>
    [JsonPropertyName("lobby_countdown")] public float LobbyCountdown { get; set; } = 60f;
    /// <summary>Countdown once the lobby is full.</summary>
    [JsonPropertyName("full_countdown")] public float FullCountdown { get; set; } = 10f;
    /// <summary>Longest a match waits for the stragglers to finish loading after the user countdown ends.</summary>
    [JsonPropertyName("load_wait_max")] public float LoadWaitMax { get; set; } = 240f;
    /// <summary>Seconds on the results screen before the room ends and clients return to matchmaking.</summary>
    [JsonPropertyName("results_seconds")] public float ResultsSeconds { get; set; } = 85f;
    /// <summary>Airdrop plane: how fast and how high it flies each drop.</summary>
    [JsonPropertyName("plane_speed")] public float PlaneSpeed { get; set; } = 60f;
    [JsonPropertyName("plane_altitude")] public float PlaneAltitude { get; set; } = 800f;
    /// <summary>Minimap on by default.</summary>
    [JsonPropertyName("minimap")] public bool Minimap { get; set; } = true;
    /// <summary>While standing in a safe zone: holsters whatever weapon is out and refuses to hand one out again until it has been there <c>safe_zone_rearm</c> seconds.</summary>
    [JsonPropertyName("safe_zone_holster")] public bool SafeZoneHolster { get; set; } = true;
    [JsonPropertyName("safe_zone_rearm")] public float SafeZoneRearm { get; set; } = 6f;
    [JsonPropertyName("reconnect_grace_seconds")] public float ReconnectGrace { get; set; } = 120f;
    [JsonPropertyName("stream_radius")] public float StreamRadius { get; set; } = 450f;
    /// <summary>Servers rewind players to match the shooter's view: each client sends the instant it fired and the
    /// others are judged where they stood then. Capped because the latency it forgives is charged to the victim.</summary>
    [JsonPropertyName("max_rewind_ms")] public int MaxRewindMs { get; set; } = 400;
    [JsonPropertyName("starting_items")] public List<string> StartingItems { get; set; } = new() { "rock", "bandage" };
    [JsonPropertyName("loot_density")] public float LootDensity { get; set; } = 1f;
    [JsonPropertyName("rust_loot_spots")] public bool RustLootSpots { get; set; } = true;  // scatter containers across each monument from its own loot tables
    [JsonPropertyName("resource_density")] public float ResourceDensity { get; set; } = 1f;
    [JsonPropertyName("shops")] public bool Shops { get; set; } = true;  // NPC vendors at stations
    [JsonPropertyName("repair_benches")] public bool RepairBenches { get; set; } = true;  // face the station and hold use to restore a weapon's condition for scrap
    [JsonPropertyName("durability_rate")] public float DurabilityRate { get; set; } = 1f;  // gun wear multiplier (0 = none, 1 = full)
    [JsonPropertyName("plugins")] public bool Plugins { get; set; } = true;          // enforced server hooks
    [JsonPropertyName("plugins_folder")] public string PluginsFolder { get; set; } = "plugins";
    /// <summary>Boats and helicopters on the map.</summary>
    [JsonPropertyName("vehicles")] public bool Vehicles { get; set; } = true;
    /// <summary>Deep digging with a spade, tuned by the dig_* settings below.</summary>
    [JsonPropertyName("digging")] public bool Digging { get; set; } = true;
    /// <summary>Monument IO puzzles on by default: signal-fed doors, traps, generators. Off keeps the doors plain.</summary>
    [JsonPropertyName("io_puzzles")] public bool IoPuzzles { get; set; } = true;
    /// <summary>Underwater monument chambers and the labs' extra levels.</summary>
    [JsonPropertyName("map_extras")] public bool MapExtras { get; set; } = true;
    /// <summary>Catalogue skin packs.</summary>
    [JsonPropertyName("skin_packs")] public bool SkinPacks { get; set; } = true;
    /// <summary>Seconds between loot crate events. 0 turns the crate event off.</summary>
    [JsonPropertyName("crate_event_seconds")] public float CrateEventSeconds { get; set; } = 300f;
    /// <summary>CH-47 patrols, muted for the first N minutes of the match.</summary>
    [JsonPropertyName("ch47_first_minutes")] public float Ch47FirstMinutes { get; set; } = 5f;
    [JsonPropertyName("dig_hits")] public int DigHits { get; set; } = 10;                 // attempts at each level (spade: 10)
    [JsonPropertyName("dig_level_depth")] public float DigLevelDepth { get; set; } = 0.45f; // metres of hole before each check
    [JsonPropertyName("dig_max_levels")] public int DigMaxLevels { get; set; } = 2;        // levels a single dig can go
    [JsonPropertyName("dig_prefab_distance")] public float DigPrefabDistance { get; set; } = 1.2f; // metres from a dig's end to reveal it
    /// <summary>Never from a config file.</summary>
    [JsonIgnore] public string HostToken { get; set; } = "";
    [JsonPropertyName("time_of_day")] public float TimeOfDay { get; set; } = -1f; // -1 = random, 0..24 fixes it
    /// <summary>clear, fog, rain, storm or auto.</summary>
    [JsonPropertyName("weather")] public string Weather { get; set; } = "auto";
    [JsonPropertyName("vehicle_density")] public float VehicleDensity { get; set; } = 1f;
    [JsonPropertyName("minicopter_price")] public int MinicopterPrice { get; set; } = 750;  // scrap
    [JsonPropertyName("scrapheli_price")] public int ScrapHeliPrice { get; set; } = 1250;
    [JsonPropertyName("rowboat_price")] public int RowboatPrice { get; set; } = 125;
    [JsonPropertyName("rhib_price")] public int RhibPrice { get; set; } = 300;
    [JsonPropertyName("animals")] public bool Animals { get; set; } = true;
    [JsonPropertyName("animal_density")] public float AnimalDensity { get; set; } = 1f;
    [JsonPropertyName("call_back_zones")] public int CallBackZones { get; set; } = 3;
    [JsonPropertyName("forest_tree_wood")] public int PopTreeWood { get; set; } = 400;
    [JsonPropertyName("forest_density")] public int ForestDensity { get; set; } = 100;    // % of each biome's tree coverage (50 halves, 200 doubles)
    [JsonPropertyName("houses_per_km2")] public float HousesPerKm2 { get; set; } = 2.5f;    // houses per km2 (0 = off)
    [JsonPropertyName("house_doors")] public bool HouseDoors { get; set; } = true;
    [JsonPropertyName("airdrop_from_phase")] public int AirdropFromPhase { get; set; } = 2; // drops begin with the first zone shrink
    [JsonPropertyName("loot_file")] public string LootFile { get; set; } = "loot.json";
    [JsonPropertyName("stats_file")] public string StatsFile { get; set; } = "data/stats.json";
    [JsonPropertyName("bans_file")] public string BansFile { get; set; } = "data/bans.txt";
    [JsonPropertyName("ban_list_url")] public string BanListUrl { get; set; } = "";
    [JsonPropertyName("log_dir")] public string LogDir { get; set; } = "logs";
    /// <summary>Password for the server list's administration. Empty disables.</summary>
    [JsonPropertyName("admin_password")] public string AdminPassword { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
    /// <summary>Bot difficulty: easy, normal, hard, nightmare, or mixed (a spread across the range, each bot fixed for the match).</summary>
    [JsonPropertyName("bot_difficulty")] public string BotDifficulty { get; set; } = "mixed";
    [JsonPropertyName("bots")] public int Bots { get; set; }
    [JsonPropertyName("fill_bots_to")] public int FillBotsTo { get; set; }
    [JsonPropertyName("lan_discovery")] public bool LanDiscovery { get; set; } = true;
    [JsonPropertyName("max_connections_per_ip")] public int MaxConnectionsPerIp { get; set; } = 4;  // connections from one address the listener will hold at once (LAN parties behind one NAT need headroom)
    // ESP safety: the authoritative server culls entities a player has no line of sight to, so a client that keeps
    // receiving everything gets nothing to disable.
    [JsonPropertyName("esp_cull")] public bool EspCull { get; set; } = true;
    /// <summary>
    /// A nested object: an overlay naming only some zone fields leaves the others as they were.
    /// </summary>
    [JsonPropertyName("zone")] public ZoneConfig Zone { get; set; } = new();
    /// <summary>Spatial voice chat.</summary>
    [JsonPropertyName("voice_chat")] public bool VoiceChat { get; set; } = true;
    /// <summary>Metres at which a listener stops hearing a speaker.</summary>
    [JsonPropertyName("voice_range")] public float VoiceRange { get; set; } = 60f;
    /// <summary>Leaderboard URL: finished matches report results there.</summary>
    [JsonPropertyName("leaderboard_url")] public string LeaderboardUrl { get; set; } = "";
    [JsonPropertyName("leaderboard_server_id")] public string LeaderboardServerId { get; set; } = "";
    [JsonPropertyName("leaderboard_key")] public string LeaderboardKey { get; set; } = "";

    [JsonPropertyName("demos")] public bool Demos { get; set; } = true;  // record each match's event log
    /// <summary>Replay files kept on disk.</summary>
    [JsonPropertyName("demo_keep")] public int DemoKeep { get; set; } = 10;
    [JsonPropertyName("demo_upload")] public bool DemoUpload { get; set; } = true;

    /// <summary>
    /// Config files may carry comments and trailing commas. Indented output keeps the default file
    /// that Load writes readable. Property names come from the attributes, not from a naming
    /// policy.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
    };

    /// <summary>Layer an operator overlay onto a config: only the keys the overlay names change, and nested
    /// objects (zone, etc.) keep their other fields.</summary>
    public static ServerConfig Overlay(ServerConfig c, string json)
    {
        // The current config becomes a node tree under the same JSON names the overlay uses, so
        // keys can be matched one by one.
        var baseNode = JsonSerializer.SerializeToNode(c, Json)!.AsObject();
        // JsonNode.Parse does not take the serializer options, so the same leniency toward
        // comments and trailing commas is given here.
        var doc = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        // A root that is not an object (array, number, null) leaves the config unchanged.
        // Malformed JSON throws from Parse to the caller.
        if (doc is not JsonObject over) return c;
        Merge(baseNode, over);
        // An overlay of {"port":28300} changes only Port: MaxPlayers stays 100 and every zone
        // field not named keeps its value. Unknown keys are skipped, and a value of the wrong type
        // throws JsonException.
        var result = JsonSerializer.Deserialize<ServerConfig>(baseNode, Json);
        if (result is null) return c;
        result.HostToken = c.HostToken;
        return result;
    }

    /// <summary>Recursive overwrite onto the same tree: objects present on both sides merge, anything else is replaced.</summary>
    static void Merge(JsonObject into, JsonObject from)
    {
        // The overlay's entries are snapshotted before the loop. Each value is deep-cloned because
        // a JsonNode can have only one parent, and assigning one still attached to the overlay
        // would throw.
        foreach (var kv in from.ToList())
        {
            // Recursion happens only when both sides hold an object. Arrays are replaced whole: an
            // overlay starting_items of ["rock"] turns ["rock","bandage"] into ["rock"]. An
            // explicit null is written as null.
            if (kv.Value is JsonObject sub && into[kv.Key] is JsonObject subInto) { Merge(subInto, sub); continue; }
            into[kv.Key] = kv.Value?.DeepClone();
        }
    }

    /// <summary>
    /// A missing file is written out with the defaults so the operator has a template. created is
    /// true only when that write succeeded, and a failed write still returns the defaults.
    /// </summary>
    public static ServerConfig Load(string path, out bool created)
    {
        created = false;
        // Keys absent from the file keep the defaults set here. A file holding only null yields
        // all defaults. A parse error throws to the caller.
        if (File.Exists(path)) return JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path), Json) ?? new();
        var c = new ServerConfig();
        try { File.WriteAllText(path, JsonSerializer.Serialize(c, Json)); created = true; }
        catch { }
        return c;
    }
}

using System.Numerics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalleRex;
using RalleRex.MapIO;

namespace DorviTec.Map;

/// <summary>An authored sign texture, one entry of a sign's <c>_textureInformationList</c>.</summary>
public sealed class ExtSignTexture
{
    public readonly List<(byte[] Jpg, float Duration)> Frames = new();
    public int Slot;
    public int Width;
    public int Height;
    public int Rot;
    public string Url = "";
    public string Fit = "stretch";
}

/// <summary>One captured entity: prefab, placement, skin, respawn range and sign data.</summary>
public sealed class ExtEntity
{
    public int Index = -1;
    public uint Id;
    public string Prefab = "";
    public Vector3 Pos;
    public ulong Skin;
    /// <summary>A code lock's code; only meaningful on a lock.</summary>
    public string Code = "";
    public Vector3 Scale = Vector3.One;
    public float RespawnMin;
    public float RespawnMax;
    /// <summary>The geometric mean of the <see cref="Scale"/> axes.</summary>
    public float UniformScale => MathF.Cbrt(MathF.Abs(Scale.X * Scale.Y * Scale.Z));
    public MapPrefab? Match;

    public bool Scaled;
    /// <summary>The sign kind, or blank when there is none.</summary>
    public string SignKind = "";
    public int SignWidth, SignHeight, SignSlots;
    public readonly List<ExtSignTexture> Textures = new();
}

public sealed class ExtBoombox
{
    /// <summary>Whether a boombox prefab is the static kind.</summary>
    public static bool IsStaticPrefab(string path) =>
        (path ?? "").Contains("static", StringComparison.OrdinalIgnoreCase);

    /// <summary>Built-in radio stations: display name and stream host.</summary>
    public static readonly (string Name, string Url)[] BuiltIn =
    {
        ("Air Wolf 24/7", "airwolf24x7.facepunch.com"),
        ("Chippy Radio", "chippyradio.facepunch.com"),
        ("Fishing Village 24/7", "fishingvillage24x7.facepunch.com"),
        ("Rust Radio", "rustradio.facepunch.com"),
        ("Sonis Radio", "sonisradio.facepunch.com"),
    };

    /// <summary>A real stream URL, as opposed to a built-in station.</summary>
    public bool IsLink => Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                          || Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public uint Id;
    public string Prefab = "";
    public Vector3 Pos;
    public string Url = "";          // a station host or a stream URL
    public float Volume = 1f;
    public string Name = "";
    public bool AlwaysOn;
    public MapPrefab? Match;
}

/// <summary>One end of a teleport.</summary>
public sealed class ExtTeleportEnd
{
    public string Prefab = "";
    public uint Id;
    public Vector3 Pos;
    public Vector3 Arrive;
    public float Yaw;
    public float Dist;
    public MapPrefab? Match;
}

/// <summary>A teleport between two ends.</summary>
public sealed class ExtTeleport
{
    public ExtTeleportEnd? A, B;
    public bool TwoWay;
    public string Name = "";
    public string Sfx = "";
    public string Cmd = "";
    public float Up;
}

/// <summary>
/// An item's authored details, read from JSON: skin, text, condition, ammo, audio, photo,
/// attachments, contents and vending stock.
/// </summary>
public sealed class ExtItemDetails
{
    public string Name = "", Text = "", Ammo = "", Audio = "", Photo = "";
    public float Weight = 1f;
    public ulong Skin;
    public float Cond;
    public float CondMin;
    public int AmmoAmount;
    public readonly List<(string Item, ulong Skin)> Mods = new();
    public readonly List<(string Item, int Amount)> Contents = new();
    public int Stock = -1;
    public int Refill = 1;
    public float RefillDelay = 10f;

    /// <summary>
    /// Returns null for blank input, for JSON that is not an object, or for any exception while
    /// reading. An absent key takes the same default as its field initialiser, such as stock -1,
    /// refill 1 and refillDelay 10.
    /// </summary>
    public static ExtItemDetails? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var d = new ExtItemDetails();
            d.Skin = (ulong)MapExtras.JNum(o, "skin", 0);
            d.Name = MapExtras.JStr(o, "name");
            d.Text = MapExtras.JStr(o, "text");
            d.Weight = (float)MapExtras.JNum(o, "weight", 1);
            d.Cond = (float)MapExtras.JNum(o, "cond", 0);
            d.CondMin = (float)MapExtras.JNum(o, "condMin", 0);
            d.Ammo = MapExtras.JStr(o, "ammo");
            d.AmmoAmount = (int)MapExtras.JNum(o, "ammoAmount", 0);
            d.Audio = MapExtras.JStr(o, "audio");
            d.Photo = MapExtras.JStr(o, "photo");
            d.Stock = (int)MapExtras.JNum(o, "stock", -1);
            d.Refill = (int)MapExtras.JNum(o, "refill", 1);
            d.RefillDelay = (float)MapExtras.JNum(o, "refillDelay", 10);
            // Array entries that are not objects are skipped, here and for contents.
            if (MapExtras.JGet(o, "mods") is JsonArray ma)
                foreach (var m in ma.OfType<JsonObject>())
                    d.Mods.Add((MapExtras.JStr(m, "item"), (ulong)MapExtras.JNum(m, "skin", 0)));
            // A contents amount below 1 becomes 1.
            if (MapExtras.JGet(o, "contents") is JsonArray ca)
                foreach (var m in ca.OfType<JsonObject>())
                    d.Contents.Add((MapExtras.JStr(m, "item"), Math.Max(1, (int)MapExtras.JNum(m, "amount", 1))));
            return d;
        }
        catch { return null; }
    }
}

/// <summary>One entry of a loot profile: the item, its amount range and weight.</summary>
public sealed class ExtLootItem
{
    public string Short = "";
    /// <summary>Authored details, or null for an item in its default state.</summary>
    public ExtItemDetails? X;
    public int Min = 1, Max = 1;
    public float Weight = 1f;
    public bool Blueprint;
}

/// <summary>A named loot profile: its items and the respawn, refresh and amount ranges.</summary>
public sealed class ExtLootProfile
{
    public string Name = "";
    public readonly List<ExtLootItem> Items = new();
    public int RespawnMin = 1, RespawnMax = 1, RefreshMin = 1, RefreshMax = 1;
    /// <summary>How many items one roll gives.</summary>
    public int AmountMin = 1, AmountMax = 1;

    /// <summary>Distinct items picked at random, each with an amount from its range.</summary>
    public List<(ExtLootItem X, int N)> Roll(Rng rng)
    {
        var got = new List<(ExtLootItem, int)>();
        // When AmountMax is at or below AmountMin, the count is exactly AmountMin.
        int n = AmountMax > AmountMin ? AmountMin + rng.Range(0, AmountMax - AmountMin + 1) : AmountMin;
        var pool = new List<ExtLootItem>(Items);
        // Items are drawn without replacement, so a roll never repeats an item and stops early
        // once the pool runs out. Each remaining item is equally likely.
        for (int w = 0; w < n && pool.Count > 0; w++)
        {
            int k = rng.Range(0, pool.Count);
            var it = pool[k];
            pool.RemoveAt(k);
            int amt = it.Max > it.Min ? it.Min + rng.Range(0, it.Max - it.Min + 1) : it.Min;
            // An amount below 1, from a zero or negative Min, becomes 1.
            got.Add((it, Math.Max(1, amt)));
        }
        return got;
    }
}

/// <summary>One vending row: what it sells and what it costs.</summary>
public sealed class ExtVendItem
{
    public string Sell = "", Currency = "scrap";
    public int SellAmount = 1, CurrencyAmount = 1, Weight = 1;
    public bool SellBp, CurrencyBp;
    public ExtItemDetails? X;   // the sold item's details
}

/// <summary>A named vending template.</summary>
public sealed class ExtVendProfile
{
    public string Name = "";
    public readonly List<ExtVendItem> Items = new();
}

/// <summary>Where the server spawns its own scientists and scarecrows, and what they're like.</summary>
public sealed class ExtNpcSpawner
{
    /// <summary>
    /// TypeOfPrefab returns indices into this array, so its order must stay in step with that
    /// method.
    /// </summary>
    public static readonly (string Label, float Respawn, float Sense, float Roam)[] Types =
    {
        ("Scientist", 120f, 50f, 40f),
        ("Peacekeeper", 120f, 30f, 30f),
        ("Heavy Scientist", 190f, 50f, 30f),
        ("Junkpile Scientist", 120f, 50f, 20f),
        ("Bandit", 120f, 50f, 40f),
        ("Murderer", 100f, 30f, 20f),
        ("Scarecrow", 60f, 30f, 20f),
    };
    /// <summary>
    /// Tests run in order, so a path that names two kinds takes the first match. A null or
    /// unmatched path gives 0, and index 5 is never returned.
    /// </summary>
    public static int TypeOfPrefab(string p)
    {
        p = (p ?? "").ToLowerInvariant();
        if (p.Contains("scarecrow")) return 6;
        if (p.Contains("bandit")) return 4;
        if (p.Contains("heavy")) return 2;
        if (p.Contains("peacekeeper")) return 1;
        if (p.Contains("junkpile")) return 3;
        return 0;
    }

    public int Type;
    public Vector3 Pos;
    public float Yaw;
    public float RespawnMin = 1200, RespawnMax = 1800;
    public string Prefab = "";
    public float Sense = 40f, Roam = 50f;
    /// <summary>A <see cref="ExtNpcPath"/> the bot follows, or 0.</summary>
    public uint PathEntity;
    /// <summary>A <see cref="ExtAiZone"/> it holds, or 0.</summary>
    public uint AiZone;
}

/// <summary>A walk route for NPCs.</summary>
public sealed class ExtNpcPath
{
    public string Name = "";
    public readonly List<Vector3> Nodes = new();
    public readonly List<float> Waits = new();
    public bool Loop;
    public int AtEnd;
    public int Speed;
    public uint EntityId;
}

/// <summary>A zone NPCs stay inside, with the points they walk and hide at.</summary>
public sealed class ExtAiZone
{
    public uint Id;
    public string Name = "";
    public Vector3 Pos, Size;
    public float Yaw, WakeDistance = 100f;
    public bool LinkedOnly;
    public readonly List<Vector3> MovePoints = new(), CoverPoints = new();
    /// <summary>
    /// Yaw is in radians. A zone of Size (10, 2, 6) accepts offsets up to 5 across, 3 deep and 4 up
    /// or down, because height counts as at least 4 and adds 2 of slack each way.
    /// </summary>
    public bool Contains(Vector3 p)
    {
        // The zone is a yaw-rotated box, so containment is a rotation of the offset plus a flat test.
        var d = p - Pos;
        float cos = MathF.Cos(Yaw), sin = MathF.Sin(Yaw);
        float lx = d.X * cos - d.Z * sin, lz = d.X * sin + d.Z * cos;
        return MathF.Abs(lx) <= Size.X * .5f && MathF.Abs(lz) <= Size.Z * .5f
            && MathF.Abs(d.Y) <= MathF.Max(Size.Y, 4f) * .5f + 2f;
    }
}

/// <summary>A vehicle placed on the map.</summary>
public sealed class ExtVehicle
{
    public uint Id;
    public string Prefab = "";
    public Vector3 Pos, Euler;
}


/// <summary>The APC's loop, in order: <c>Nodes</c> are its destinations, <c>Interest</c> its side trips.</summary>
public sealed class ExtApcPath
{
    public readonly List<Vector3> Nodes = new(), Interest = new();
}

/// <summary>An item the dig can produce: a skin, or an amount range of a shortname.</summary>
public sealed class ExtDigItem
{
    public string Name = "";
    public ulong Skin;
    public string Short = "";
    public int Min = 1, Max = 1;
    public float Weight = 10f;
    public ExtItemDetails? X;   // a shortname row's authored details
}

/// <summary>A painted dig zone: a name, its items, and the Nothing/Density the owner set.</summary>
public sealed class ExtDigArea
{
    public int Id;
    public string Name = "";
    public bool On = true;
    public float Nothing, Density;
    public readonly List<ExtDigItem> Items = new();
    public System.Collections.BitArray? Mask;
}

/// <summary>One item a loadout grants: where it goes, its amount and slot.</summary>
public sealed class ExtLoadoutItem
{
    public string Where = "main", Short = "";
    public ulong Skin;
    public ExtItemDetails? X;  // this grant's own mods, ammo, contents, audio and photo
    public int Amount = 1, Slot = -1;
}

public sealed class ExtLoadout
{
    public bool First = true, Respawn = true, Replace = true;
    public readonly List<ExtLoadoutItem> Items = new();
}

/// <summary>A crate event: where the crate spawns, how often, its guards and hack time.</summary>
public sealed class ExtCrateEvent
{
    public uint Id;
    public bool Enabled = true;
    public Vector3 Pos;
    public Vector3 Euler;            // the container's own orientation
    public float RespawnMinutes = 30;
    public int Npcs = 6;
    public float HackMinutes;
    public string Prefab = "";
    public Vector3 Land;
    public readonly List<Vector3> Path = new();
}

/// <summary>A Chinook patrol route with its crate drops.</summary>
public sealed class ExtCh47Route
{
    public string Name = "CH47 route";
    public float RespawnMinutes = 60, PatrolMinutes = 20, LeaveMinutes = 10;
    public int Crates = 1;
    public bool Circle = true, StopEvent = true;
    /// <summary>Points the helicopter flies between.</summary>
    public readonly List<Vector3> Nodes = new();
    /// <summary>Drop spots.</summary>
    public readonly List<Vector3> Drops = new();
}

/// <summary>Where cargo ships run, how long they stop, and how they sink.</summary>
public sealed class ExtCargo
{
    public bool On = true, Sink;
    public bool SpawnOnPath = true;
    public float RunMinutes;
    public float Explode = 80f, SinkSpeed = 0.85f, Rads = 1f;
    /// <summary>XZ positions cargo stops at, with how long.</summary>
    public readonly List<(Vector2 Pos, float Seconds)> Stops = new();
    /// <summary>XZ positions, each with a radius.</summary>
    public readonly List<(Vector2 Pos, float Radius)> NoLeave = new();
}

/// <summary>A monument's owner overrides, named as the server names them.</summary>
public sealed class ExtMonumentSetting
{
    public uint Id;
    public string Kind = "", Prefab = "";
    public Vector3 Pos;
    /// <summary>Radiation zones: centre and radius.</summary>
    public readonly List<(Vector3 Pos, float Radius)> Zones = new();
    public Vector3 Euler;
    public float Reset = -1, Radius = -1;
    public int Scale = -1;
}

/// <summary>One recorded I/O controller, with the settings and links the owner set in game.</summary>
public sealed class IoRecord
{
    public string Path = "", Door = "";
    public Vector3 Pos;
    public int Inputs, AccessLevel, Frequency, BranchAmount, CounterTarget, PressPowerAmount;
    public int DoorEffect = -1;
    public int Floors = 1;
    public int Static = -1;
    public float Timer, PressPowerTime;
    public bool CounterPassthrough, UnlimitedAmmo, PeaceKeeper;
    public string TurretWeapon = "", CameraId = "", PhoneName = "", Bookmarks = "";
    public MapPrefab? Match;
    
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public IoWire[] Outputs = Array.Empty<IoWire>();
    /// <summary>The dump entity id of this record.</summary>
    public uint RecordId;
}

public sealed class IoWire
{
    public string Path = "";
    public Vector3 Pos;
    public int Slot, Type;
    public IoRecord? To;
}

/// <summary>One imported spray image.</summary>
public sealed class ExtImage
{
    public int Id;
    public string Name = "";
    /// <summary>The ImageStorage type.</summary>
    public int Type;
    /// <summary>The originating Steam Workshop file, when the provenance record carried one.</summary>
    public ulong Workshop;
    public byte[]? Png;
}

/// <summary>One placed spray: which image, and where.</summary>
public sealed class ExtSpray
{
    public uint Id;
    public int Image;
    public Vector3 Pos;
    public MapPrefab? Match;
}

/// <summary>A building block's skin, colour and grade, with its placement.</summary>
public sealed class ExtBlockSkin
{
    public uint Id;
    public ulong Skin;
    public ulong W0, W1;
    public bool HasW0, HasW1;
    public int Colour, Grade = -1;
    public Vector3 Pos;
}

/// <summary>One building block: its prefab path, placement and grade.</summary>
public sealed class ExtBlock
{
    public uint Id;
    public Vector3 Pos, Euler;
    public int Grade;
    public string Path = "";
}

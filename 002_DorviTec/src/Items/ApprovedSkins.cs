using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DorviTec.Items;

/// <summary>
/// Rust's approved Steam Workshop skins. The table is loaded from the embedded resource approved_skins.txt.gz, and can be
/// parsed from a decompiled Rust.Workshop.Approved and written back in the same tab-separated format.
/// </summary>
public static partial class ApprovedSkins
{
    /// <param name="Workshop">The workshop file id.</param>
    /// <param name="ItemId">The inventory item definition id.</param>
    /// <param name="Item">The name of the item the skin dresses.</param>
    /// <param name="Name">The skin's display name.</param>
    public sealed record Entry(uint Workshop, uint ItemId, string Item, string Name);

    /// <summary>
    /// Null until the first Load; after that it is never null.
    /// </summary>
    private static Dictionary<uint, Entry> _all;
    private static Dictionary<string, ItemDef> _byName;

    /// <summary>Every approved skin by workshop id.</summary>
    public static IReadOnlyDictionary<uint, Entry> All { get { Load(); return _all; } }

    /// <summary>The skin with this workshop id, when Rust approves one.</summary>
    public static Entry Get(ulong workshop) => workshop <= uint.MaxValue && All.TryGetValue((uint)workshop, out var e) ? e : null;

    /// <summary>True when the id is an approved skin's.</summary>
    public static bool IsApproved(ulong workshop) => Get(workshop) is not null;

    private static void Load()
    {
        // Loads only once. A missing resource or a failed read leaves an empty table that is never
        // retried.
        if (_all is not null) return;
        var all = new Dictionary<uint, Entry>();
        try
        {
            // The name must match the embedded resource name exactly, including its prefix.
            using var rx = typeof(ApprovedSkins).Assembly.GetManifestResourceStream("RoyaleCore.approved_skins.txt.gz");
            if (rx is not null)
            {
                using var gz = new GZipStream(rx, CompressionMode.Decompress);
                // A later row with the same workshop id replaces an earlier one.
                foreach (var e in ReadTable(new StreamReader(gz, Encoding.UTF8))) all[e.Workshop] = e;
            }
        }
        catch { /* an empty directory is still an answer */ }
        // Assigned only once it is full, so the null check never sees a half-filled table.
        _all = all;
    }

    // Skin item names that match neither an item's Rust name nor its display name, with the short name of the item they dress.
    private static readonly (string Name, string Short)[] WorkshopTypes =
    [
        ("AK47", "rifle.ak"), ("Mp5", "smg.mp5"), ("LR300", "rifle.lr300"), ("Python", "pistol.python"),
        ("Bolt Rifle", "rifle.bolt"), ("L96", "rifle.l96"), ("M39", "rifle.m39"), ("Pick Axe", "pickaxe"),
        ("Stone Pick Axe", "stone.pickaxe"), ("Sword", "salvaged.sword"), ("Work Boots", "shoes.boots"),
        ("Roadsign Pants", "roadsign.kilt"), ("Roadsign Vest", "roadsign.jacket"), ("Roadsign Gloves", "roadsign.gloves"),
        ("Bandana", "mask.bandana"), ("Balaclava", "mask.balaclava"), ("Cap", "hat.cap"), ("Miner Hat", "hat.miner"),
        ("Vagabond Jacket", "jacket"), ("Burlap Pants", "burlap.trousers"), ("Hide Shirt", "attire.hide.vest"),
        ("Hide Shoes", "attire.hide.boots"), ("Deer Skull Mask", "deer.skull.mask"), ("Collared Shirt", "shirt.collared"),
        ("Long TShirt", "tshirt.long"), ("TShirt", "tshirt"), ("Wood Armor Jacket", "wood.armor.jacket"),
        ("Wood Armor Gloves", "wood.armor.gloves"), ("Acoustic Guitar", "fun.guitar"), ("Bearskin Rug", "rug.bear"),
        ("Garage Door", "wall.frame.garagedoor"), ("Sheet Metal Double Door", "door.double.hinged.metal"),
        ("Armored Double Door", "door.double.hinged.toptier"), ("Wooden Double Door", "door.double.hinged.wood"),
        ("Vending Machine", "vending.machine"), ("Electric Furnace", "electric.furnace"),
        ("Metal Shop Front", "wall.frame.shopfront.metal"), ("Spinning Wheel", "spinner.wheel"),
        ("Water Purifier", "water.purifier"), ("Ladder Hatch", "floor.ladder.hatch"),
        ("Triangle Ladder Hatch", "floor.triangle.ladder.hatch"), ("Armored Ladder Hatch", "floor.ladder.hatch.armored"),
        ("Armored Triangle Ladder Hatch", "floor.triangle.ladder.hatch.armored"),
    ];

    /// <summary>The item a skin dresses, looked up by the item's Rust name, its display name, or the table above.</summary>
    public static ItemDef ItemOf(Entry e)
    {
        if (e is null) return null;
        // Built on first use from the item list at that moment. Items added later are not seen.
        if (_byName is null)
        {
            var names = new Dictionary<string, ItemDef>(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first name it sees. Rust names beat display names, which beat the
            // table, and the lowest id wins a clash. Matching ignores case.
            foreach (var d in ItemDefs.All.OrderBy(d => d.Id)) if (d.R?.Name is { Length: > 0 } name) names.TryAdd(name, d);
            foreach (var d in ItemDefs.All.OrderBy(d => d.Id)) if (d.Name.Length > 0) names.TryAdd(d.Name, d);
            foreach (var (name, item) in WorkshopTypes)
                if (ItemDefs.Get(item) is { } d) names.TryAdd(name, d);
            _byName = names;
        }
        return _byName.TryGetValue(e.Item, out var i) ? i : null;
    }

    private static readonly Regex Info = InfoRx();

    // The workshop id and the inventory item id of one ApprovedSkinInfo.
    private static uint Num(string s) => s.EndsWith("UL") ? checked((uint)ulong.Parse(s[..^2])) : (uint)unchecked((int)long.Parse(s[8..^1]));

    /// <summary>
    /// Unescapes only when there is a backslash, so plain names pass through unchanged.
    /// </summary>
    private static string Unescape(string s) => s.Contains('\\') ? Regex.Unescape(s) : s;

    /// <summary>Every approved skin in a decompiled Rust.Workshop.Approved, by workshop id.</summary>
    public static List<Entry> Parse(string decompiled)
    {
        var all = new Dictionary<uint, Entry>();
        foreach (Match m in Info.Matches(decompiled))
        {
            // An id like "123UL" is read as is; past uint.MaxValue it throws. "(ulong)(-1)" wraps
            // to 4294967295. Clean runs after unescaping, so an escaped tab becomes a space.
            var e = new Entry(Num(m.Groups["id"].Value), Num(m.Groups["inv"].Value), Clean(Unescape(m.Groups["item"].Value)), Clean(Unescape(m.Groups["name"].Value)));
            // Workshop id 0 is dropped. On a duplicate id the last match wins, and the result is
            // sorted by workshop id.
            if (e.Workshop != 0) all[e.Workshop] = e;
        }
        return all.Values.OrderBy(e => e.Workshop).ToList();
    }

    /// <summary>How many approved skins the file instantiates, so a loader that finds fewer entries knows its pattern stopped matching.</summary>
    public static int CountInText(string decompiled) => Regex.Matches(decompiled, @"new\s+ApprovedSkinInfo\(").Count;

    // The table is tab- and line-separated, so tabs and line ends in a field become spaces.
    private static string Clean(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>Serializes entries to the table format the mod loads, one tab-separated row per skin.</summary>
    public static string WriteTable(IEnumerable<Entry> entries)
    {
        // The header starts with '#', so ReadTable skips it.
        var sb = new StringBuilder("# Rust's approved Steam Workshop skins (Rust.Workshop.Approved): workshop id, inventory item id, item, skin\n");
        foreach (var e in entries) sb.Append(e.Workshop).Append('\t').Append(e.ItemId).Append('\t').Append(e.Item).Append('\t').Append(e.Name).Append('\n');
        return sb.ToString();
    }

    public static IEnumerable<Entry> ReadTable(TextReader r)
    {
        string line;
        while ((line = r.ReadLine()) is not null)
        {
            // Blank lines and '#' lines are skipped.
            if (line.Length == 0 || line[0] == '#') continue;
            var p = line.Split('\t');
            // Rows with fewer than four fields or non-numeric ids are dropped silently; extra
            // fields are ignored. Reading is lazy.
            if (p.Length >= 4 && uint.TryParse(p[0], out var ws) && uint.TryParse(p[1], out var inv)) yield return new(ws, inv, p[2], p[3]);
        }
    }

    /// <summary>
    /// Id and inventory id are either "digitsUL" or "(ulong)(-digits)". The third string argument
    /// is matched but not captured.
    /// </summary>
    [GeneratedRegex("new\\s+ApprovedSkinInfo\\(\\s*(?<id>\\d+UL|\\(ulong\\)\\(-?\\d+\\))\\s*,\\s*\"(?<name>(?:[^\"\\\\]|\\\\.)*)\"\\s*,\\s*\"(?:[^\"\\\\]|\\\\.)*\"\\s*,\\s*\"(?<item>(?:[^\"\\\\]|\\\\.)*)\"\\s*\\)\\s*\\.ItemId\\(\\s*(?<inv>\\d+UL|\\(ulong\\)\\(-?\\d+\\))\\s*\\)", RegexOptions.Compiled)]
    private static partial Regex InfoRx();
}

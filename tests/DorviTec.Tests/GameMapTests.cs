/*
 * Checks GameMap built three ways: procedurally from a size and seed, as a training island from a
 * size, and loaded from .map files written with MapFileWriter, including the map extras read from
 * named entries. Procedural determinism is judged by comparing heights, splat, a sampled grid of
 * topology and biome values, and monuments. File tests write to a unique temp path and delete it
 * in a finally block. AddExtras is internal so other tests can add the same four extras entries,
 * and two tests also cover IoNet radio powering and the radar image.
 */
using System.IO;
using System.Runtime.InteropServices;
using DorviTec.Map;
using RalleRex.MapIO;
using Xunit;

namespace DorviTec.Tests;

public class GameMapTests
{
    // Every topology, biome and splat answer over a grid, to compare two maps by.
    private static List<int> Fields(GameMap m)
    {
        // Values are appended in a fixed x-then-z order, so two lists compare index by index.
        var r = new List<int>();
        for (float x = -m.Half; x < m.Half; x += 8f)
            for (float z = -m.Half; z < m.Half; z += 8f)
            {
                r.Add(m.TopologyAt(x, z));
                r.Add(m.BiomeAt(x, z));
            }
        return r;
    }

    [Fact]
    public void ProceduralIsTheSameForTheSameSpec()
    {
        // Both maps come from the same size, seed and flag, so every compared field must match.
        GameMap a = GameMap.CreateProcedural(512, 7, false), b = GameMap.CreateProcedural(512, 7, false);
        Assert.Equal("procedural_512_7", a.Name);
        Assert.Equal(a.Heights, b.Heights);
        Assert.Equal(a.Splat, b.Splat);
        Assert.Equal(Fields(a), Fields(b));
        Assert.Equal(a.Monuments.Select(m => (m.Pos, m.Radius)), b.Monuments.Select(m => (m.Pos, m.Radius)));
        // A different seed alone must change the heights.
        Assert.NotEqual(a.Heights, GameMap.CreateProcedural(512, 8, false).Heights);
    }

    [Fact]
    public void ProceduralHasLandAndSea()
    {
        GameMap m = GameMap.CreateProcedural(1024, 3, false);
        (float x, float z)? land = null, sea = null;
        for (float x = -m.Half; x < m.Half; x += 16f)
            for (float z = -m.Half; z < m.Half; z += 16f)
            {
                // The ??= operators keep only the first land and first sea point met on the 16 m
                // grid.
                if (m.IsLand(x, z)) land ??= (x, z);
                else sea ??= (x, z);
            }
        Assert.NotNull(land);
        Assert.NotNull(sea);
        // Land reports no water at all through float.MinValue, and sea a water level of 0.
        Assert.Equal(float.MinValue, m.WaterLevel(land.Value.x, land.Value.z));
        Assert.Equal(0f, m.WaterLevel(sea.Value.x, sea.Value.z));
        Assert.True((m.TopologyAt(sea.Value.x, sea.Value.z) & (int)Topo.Ocean) != 0);
        // The sea goes on past the edge, deep enough for the submarine.
        Assert.True(m.WaterLevel(m.Half + 3800f, 0f) - m.Height(m.Half + 3800f, 0f) >= 8f);
        // Radiation is above zero 100 m past the edge and exactly zero at the centre.
        Assert.True(GameMap.RadiationDps(m.OutsideDistance(m.Half + 100f, 0f)) > 0f);
        Assert.Equal(0f, GameMap.RadiationDps(m.OutsideDistance(0f, 0f)));
    }

    [Fact]
    public void HeightAgreesWithDigField()
    {
        GameMap m = GameMap.CreateProcedural(512, 11, false);
        // A seeded Rng gives the same 200 points on every run, and the two heights must be exactly
        // equal, not just close.
        var rng = new Rng(5);
        for (int i = 0; i < 200; i++)
        {
            // Off the map too, where both read the nearest edge.
            float x = rng.Range(-300f, 300f), z = rng.Range(-300f, 300f);
            Assert.Equal(m.Dig.OriginalHeight(x, z), m.Height(x, z));
        }
    }

    [Fact]
    public void TrainingIsAFlatIslandWithSafeZones()
    {
        GameMap m = GameMap.CreateTraining(700);
        Assert.True(GameMap.IsTrainingName(m.Name));
        Assert.False(GameMap.IsTrainingName("procedural_700_1"));
        // The size is the second underscore-separated field of the name: "training_700" gives 700.
        Assert.Equal(700, int.Parse(m.Name.Split('_')[1]));
        float h = m.Height(0f, 0f);
        // Samples x from -105 to 105 in 10 m steps, 22 points, all land and within 0.01 of the
        // centre height.
        for (float t = 0f; t <= 210f; t += 10f)
        {
            Assert.True(m.IsLand(-105f + t, 0f));
            Assert.Equal(h, m.Height(-105f + t, 0f), 0.01f);
        }
        Assert.Equal(2, m.SafeZones.Count);
        // Every safe zone centre is on land.
        Assert.All(m.SafeZones, z => Assert.True(m.IsLand(z.Pos.X, z.Pos.Z)));
        // Boats find deep water a little off the shore.
        Assert.True(m.WaterLevel(m.Half - 20f, 0f) - m.Height(m.Half - 20f, 0f) > 6f);
    }

    [Fact]
    public void FileMapLoadsHeightsPrefabsAndRoads()
    {
        const int res = 5;
        short[] heights = new short[res * res];
        // Heights run 16383, 16483 and so on up to 18783 for index 24.
        for (int i = 0; i < heights.Length; i++) heights[i] = (short)(16383 + i * 100);
        var w = new WorldData { size = 256 };
        w.maps.Add(new MapData { name = "terrain", data = MemoryMarshal.AsBytes(heights.AsSpan()).ToArray() });
        w.prefabs.Add(new PrefabData
        {
            category = "Decor", id = 7,
            position = new VectorData { x = 10f, y = 2f, z = 30f },
            rotation = new VectorData { x = 0f, y = 45f, z = 0f },
            scale = new VectorData { x = 1f, y = 1f, z = 1f },
        });
        w.paths.Add(new PathData { name = "Road 1", nodes = new[] { new VectorData { x = 1f, y = 0f, z = 5f }, new VectorData { x = 2f, y = 0f, z = 6f } } });
        // A Guid in the name keeps concurrent runs from sharing one file.
        string path = Path.Combine(Path.GetTempPath(), "gamemap_" + Guid.NewGuid().ToString("N") + ".map");
        try
        {
            MapFileWriter.Write(path, w);
            // The pool line ties prefab id 7 to its path, which is how the loaded prefab gets its
            // Path.
            GameMap m = GameMap.Load(path, StringPool.FromLines(new[] { "7 - assets/content/rock_a.prefab" }));

            Assert.Equal(256, m.Size);
            Assert.Equal(heights, m.Heights);
            Assert.Equal(40, m.Hash.Length);
            // Row 0 is the +z edge, column 0 the -x edge.
            Assert.Equal(0f, m.Height(-128f, 128f));
            // The vertex at (1, 2) lies two cells in from the -x edge and one cell in from the +z
            // edge.
            Assert.Equal(m.HeightVertex(1, 2).Y, m.Height(-128f + 2 * m.HeightCell, 128f - m.HeightCell), 0.001f);
            MapPrefab p = Assert.Single(m.Prefabs);
            Assert.Equal("assets/content/rock_a.prefab", p.Path);
            // The written z of 30 comes back as -30, while x, y and the 45° yaw are kept.
            Assert.Equal(new System.Numerics.Vector3(10f, 2f, -30f), p.Pos);
            Assert.Equal(45f, p.Euler.Y);
            // The road node's z is mirrored too: 5 becomes -5.
            Assert.Equal(-5f, Assert.Single(m.Roads)[0].Z);
            Assert.Empty(m.Rails);
            // With no extras entries in the file, Extras exists but reports nothing.
            Assert.False(m.Extras!.Any);
        }
        finally { File.Delete(path); }
    }

    /// <summary>Adds the extras' four entries: a loot profile "crates" (2 cans of beans a roll), a vending profile
    /// "shop" (2 apples for 5 wood), two kits (a hoodie worn, a hatchet in belt slot 2, 3 cans of tuna; then another)
    /// and an APC net of three nodes with one interest point.</summary>
    internal static void AddExtras(WorldData w)
    {
        var loot = new PdLootCollection();
        loot.Profiles.Add(new PdLootProfile
        {
            Filename = "crates", RefreshMin = 2, RefreshMax = 3,
            Items = { new PdLootItem { Shortname = "can.beans", Minimum = 2, Maximum = 2, SkinId = 5, ItemName = "Beans", MinCondition = 0.5f } },
        });
        var vend = new PdVendCollection();
        vend.Profiles.Add(new PdVendProfile { Filename = "shop", Items = { new PdVendItem { Sell = "apple", SellAmount = 2, Currency = "wood", CurrencyAmount = 5, MaxStock = 0 } } });
        var kits = new PdKitCollection();
        kits.Profiles.Add(new PdKitProfile
        {
            Filename = "spawn", Wear = { new PdKitItem { Shortname = "hoodie" } },
            Belt = { new PdKitItem { Shortname = "hatchet", Slot = 2 } }, Main = { new PdKitItem { Shortname = "can.tuna", Amount = 3 } },
        });
        kits.Profiles.Add(new PdKitProfile { Filename = "other", Main = { new PdKitItem { Shortname = "apple" } } });
        var paths = new PdServerPaths();
        paths.Apc.Add(new PdApcNet
        {
            Nodes = { new PdApcNode { Position = new VectorData { x = 30f, z = 10f } }, new PdApcNode { Position = new VectorData { x = 30f, z = 40f } }, new PdApcNode { Position = new VectorData { x = 60f, z = 40f } } },
            InterestNodes = { new PdApcInterest { Position = new VectorData { x = 45f, z = 45f }, NearestNode = 2 } },
        });
        // Each collection is encoded with PdProto and stored under the entry name GameMap reads it
        // from.
        w.maps.Add(new MapData { name = GameMap.LootEntry, data = PdProto.Write(loot) });
        w.maps.Add(new MapData { name = GameMap.VendingEntry, data = PdProto.Write(vend) });
        w.maps.Add(new MapData { name = GameMap.KitsEntry, data = PdProto.Write(kits) });
        w.maps.Add(new MapData { name = GameMap.PathsEntry, data = PdProto.Write(paths) });
    }

    [Fact]
    public void ExtrasAreReadFromTheMapsEntries()
    {
        var w = new WorldData { size = 256 };
        // A terrain entry sized for a 5 × 5 grid of 16-bit heights, enough for the file to load.
        w.maps.Add(new MapData { name = "terrain", data = new byte[5 * 5 * 2] });
        AddExtras(w);
        string path = Path.Combine(Path.GetTempPath(), "gamemap_" + Guid.NewGuid().ToString("N") + ".map");
        try
        {
            MapFileWriter.Write(path, w);
            // Passing no string pool still loads the extras.
            MapExtras x = GameMap.Load(path, null).Extras!;
            ExtLootProfile lp = x.Loot["crates"];
            // The amount range reads 1 to 1 though the profile never set it, while the refresh
            // range of 2 to 3 is carried over.
            Assert.Equal((1, 1, 2, 3), (lp.AmountMin, lp.AmountMax, lp.RefreshMin, lp.RefreshMax));
            ExtLootItem li = Assert.Single(lp.Items);
            // The condition not written comes back as 1.
            Assert.Equal(("can.beans", 2, 2, 5UL, "Beans", 0.5f, 1f), (li.Short, li.Min, li.Max, li.X!.Skin, li.X.Name, li.X.CondMin, li.X.Cond));
            // A roll reaches the top of each range: the count's and the item's.
            var two = new ExtLootProfile { AmountMin = 1, AmountMax = 2 };
            two.Items.Add(new ExtLootItem { Short = "wood", Min = 1, Max = 2 });
            two.Items.Add(new ExtLootItem { Short = "stones", Min = 1, Max = 2 });
            var rng = new Rng(7);
            // Forty rolls from seed 7, enough for both a two-item roll and a stack of two to
            // appear.
            var rolls = Enumerable.Range(0, 40).Select(_ => two.Roll(rng)).ToList();
            Assert.Contains(rolls, r => r.Count == 2);
            Assert.Contains(rolls, r => r.Any(g => g.N == 2));
            ExtVendItem vi = Assert.Single(x.Vending["shop"].Items);
            // A MaxStock of 0 reads as Stock 0 with Refill 1.
            Assert.Equal(("apple", 2, "wood", 5, 0, 1), (vi.Sell, vi.SellAmount, vi.Currency, vi.CurrencyAmount, vi.X!.Stock, vi.X.Refill));
            // The first kit, each item with where it goes and its slot.
            Assert.Equal(new[] { ("wear", "hoodie", 0, 1), ("belt", "hatchet", 2, 1), ("main", "can.tuna", 0, 3) },
                x.Loadout!.Items.Select(i => (i.Where, i.Short, i.Slot, i.Amount)));
            // Positions mirrored in z, as the prefabs' are.
            ExtApcPath apc = Assert.Single(x.ApcPaths);
            // The second node's z of 40 comes back as -40.
            Assert.Equal(new System.Numerics.Vector3(30f, 0f, -40f), apc.Nodes[1]);
            Assert.Equal(new System.Numerics.Vector3(45f, 0f, -45f), Assert.Single(apc.Interest));

            // A missing entry, and one that won't decode, leave their parts empty.
            w.maps.RemoveAll(m => m.name is GameMap.LootEntry or GameMap.PathsEntry);
            // Three 0xFF bytes stand in for an entry PdProto cannot decode.
            w.maps.Find(m => m.name == GameMap.KitsEntry)!.data = new byte[] { 0xFF, 0xFF, 0xFF };
            MapFileWriter.Write(path, w);
            // Rewriting the same path replaces the earlier file before it is loaded again.
            x = GameMap.Load(path, null).Extras!;
            Assert.Empty(x.Loot);
            Assert.Empty(x.ApcPaths);
            Assert.Null(x.Loadout);
            // Vending, untouched, still loads beside the missing and broken entries.
            Assert.Single(x.Vending);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RadioReceiverHearsASenderListedAfterIt()
    {
        var net = new IoNet();
        var recv = new IoNode { Kind = IoKind.RfReceive, Frequency = 5 };
        var send = new IoNode { Kind = IoKind.RfSend, Frequency = 5 };
        var gen = new IoNode { Kind = IoKind.Generator, Amount = 10, Out = new[] { (send, 0) }, OutPow = new int[1] };
        // The receiver is listed before both the generator and the sender it listens to on
        // frequency 5.
        net.Nodes.AddRange(new[] { recv, gen, send });
        // A single step must still power the receiver, so the result cannot depend on list order.
        net.Step(0f);
        Assert.True(send.Powered);
        Assert.True(recv.Powered);
    }

    [Fact]
    public void RadarImageDrawsAProceduralMap()
    {
        GameMap m = GameMap.CreateProcedural(512, 3, false);
        byte[] rgb = RustMapImage.Render(m, 64);
        // One byte each of red, green and blue per pixel: 64 × 64 × 3 = 12,288 bytes.
        Assert.Equal(64 * 64 * 3, rgb.Length);
        // Land and sea both show: more than a handful of distinct colours.
        var colours = new HashSet<int>();
        // Each pixel is packed into one 24-bit integer so the set counts distinct colours.
        for (int i = 0; i < rgb.Length; i += 3) colours.Add(rgb[i] << 16 | rgb[i + 1] << 8 | rgb[i + 2]);
        Assert.True(colours.Count > 10);
    }
}

/*
 * Round-trip tests for the map file format. SmallWorld builds a world with two maps, a prefab and
 * a path, and MapFileWriter writes it to a unique temp file. WorldFileLazy.Load or a chunk index
 * then reads it back. Version 10 headers carry a stamp, version 9 headers do not, and version 8 is
 * refused. The second map must load lazily and stream on demand. Each file test deletes its temp
 * file in finally, and the last three tests check ConcatStream and PdProto in memory.
 */
using System.IO;
using RalleRex.MapIO;
using Xunit;

namespace DorviTec.Tests;

public class MapIOTests
{
    private static byte[] Pattern(int n, int seed)
    {
        var b = new byte[n];
        // The product wraps in uint arithmetic, so seed 1 starts x at 2654435762. Because x
        // changes whenever i % 7 == 0, including at i = 0 before the first byte, bytes come in
        // groups of seven equal values: indices 0–6 share one value, 7–13 the next.
        uint x = (uint)seed * 2654435761u + 1;
        // Runs of repeated bytes compress; the varying ones keep the stored chunks honest.
        for (int i = 0; i < n; i++) { if (i % 7 == 0) x = x * 1103515245u + 12345u; b[i] = (byte)(x >> 16); }
        return b;
    }

    private static WorldData SmallWorld()
    {
        var w = new WorldData { size = 1000 };
        w.maps.Add(new MapData { name = "height", data = Pattern(9000, 1) });
        // The second map takes the ModelsPrefix name, which the load test expects back as
        // "rallerex.models" and as the map that stays lazy; the first map, named height, loads
        // eagerly.
        w.maps.Add(new MapData { name = WorldFileLazy.ModelsPrefix, data = Pattern(7000, 2) });
        w.prefabs.Add(new PrefabData
        {
            category = "Monument", id = 4242,
            position = new VectorData { x = 1.5f, y = 2f, z = -3.25f },
            rotation = new VectorData { x = 0f, y = 90f, z = 0f },
            scale = new VectorData { x = 1f, y = 1f, z = 2f },
        });
        w.paths.Add(new PathData { name = "Road 0", nodes = new[] { new VectorData { x = 1, y = 2, z = 3 } } });
        return w;
    }

    /// <summary>
    /// A fresh GUID in "N" format (32 hex digits, no hyphens) keeps tests from sharing a file.
    /// </summary>
    private static string Temp() => Path.Combine(Path.GetTempPath(), "mapio_" + Guid.NewGuid().ToString("N") + ".map");

    [Fact]
    public void Version10MapLoadsWithLazyModels()
    {
        string path = Temp();
        try
        {
            WorldData src = SmallWorld();
            // The file is version 10 with a stamp and 1000-byte chunking, and Load must hand back
            // the same version and stamp through its out parameters.
            MapFileWriter.Write(path, src, 10, 123456789L, chunk: 1000);
            WorldData w = WorldFileLazy.Load(path, out uint version, out long stamp);

            Assert.Equal(10u, version);
            Assert.Equal(123456789L, stamp);
            Assert.Equal(1000u, w.size);
            Assert.Equal(new[] { "height", "rallerex.models" }, w.maps.Select(m => m.name));
            Assert.False(w.maps[0].IsLazy);
            Assert.Equal(src.maps[0].data, w.maps[0].data);

            MapData lazy = w.maps[1];
            Assert.True(lazy.IsLazy);
            // A lazy map holds no bytes: its length comes from DataLength and its contents only
            // through OpenData streams.
            Assert.Null(lazy.data);
            Assert.Equal(7000L, lazy.DataLength);
            using (Stream a = lazy.OpenData())
            using (Stream b = lazy.OpenData())
            {
                // Two streams at once, one read after a backward seek.
                var all = new MemoryStream(); a.CopyTo(all);
                Assert.Equal(src.maps[1].data, all.ToArray());
                // After touching byte 6990, going back to 10 must yield the remaining 7000 - 10 =
                // 6990 bytes, equal to data[10..].
                b.Position = 6990; b.ReadByte(); b.Position = 10;
                var tail = new MemoryStream(); b.CopyTo(tail);
                Assert.Equal(src.maps[1].data![10..], tail.ToArray());
            }

            PrefabData p = Assert.Single(w.prefabs);
            Assert.Equal("Monument", p.category);
            Assert.Equal(4242u, p.id);
            Assert.Equal((1.5f, 2f, -3.25f), (p.position!.x, p.position.y, p.position.z));
            Assert.Equal(90f, p.rotation!.y);
            Assert.Equal(2f, p.scale!.z);
            PathData road = Assert.Single(w.paths);
            Assert.Equal("Road 0", road.name);
            Assert.Equal(3f, road.nodes![0].z);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Version9HeaderHasNoTimestamp()
    {
        string path = Temp();
        try
        {
            // No stamp and no chunk size are given, yet Load still reports version 10 and a stamp
            // of 0 for this version 9 file.
            MapFileWriter.Write(path, SmallWorld(), 9);
            WorldData w = WorldFileLazy.Load(path, out uint version, out long stamp);
            Assert.Equal(10u, version);
            Assert.Equal(0L, stamp);
            Assert.Equal(1000u, w.size);
            Assert.Equal(2, w.maps.Count);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void UnsupportedVersionIsRefused()
    {
        string path = Temp();
        try
        {
            MapFileWriter.Write(path, SmallWorld(), 8);
            // Load throws InvalidDataException for a version 8 file.
            Assert.Throws<InvalidDataException>(() => WorldFileLazy.Load(path, out _, out _));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SkipPastTheEndThrows()
    {
        string path = Temp();
        try
        {
            MapFileWriter.Write(path, SmallWorld(), chunk: 1000);
            using var s = new Lz4IndexedStream(Lz4ChunkIndex.Build(path, 12));
            // Skipping Length - 1 bytes leaves exactly one, so a skip of 2 runs one byte past the
            // end and must throw EndOfStreamException.
            s.Skip(s.Length - 1);
            Assert.Throws<EndOfStreamException>(() => s.Skip(2));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ConcatStreamReadsAcrossParts()
    {
        var parts = new List<Stream> { new MemoryStream(new byte[] { 1, 2, 3 }), new MemoryStream(new byte[] { 4, 5 }) };
        using var c = new ConcatStream(parts);
        // Position 2 lies inside the first 3-byte part, so the copy yields its last byte and then
        // both bytes of the second part; Length is 3 + 2 = 5.
        c.Position = 2;
        var rest = new MemoryStream(); c.CopyTo(rest);
        Assert.Equal(new byte[] { 3, 4, 5 }, rest.ToArray());
        Assert.Equal(5L, c.Length);
    }

    [Fact]
    public void PdProtoRoundTripKeepsRequiredZero()
    {
        var loot = new PdLootCollection();
        loot.Profiles.Add(new PdLootProfile { Filename = "crate", Items = { new PdLootItem { Shortname = "rifle", Weight = 0f, Maximum = 2 } } });
        // Weight 0f must survive the round trip. A lone 0xFF byte is not a readable message, so
        // Read returns null instead of throwing.
        PdLootCollection? back = PdProto.Read<PdLootCollection>(PdProto.Write(loot));
        PdLootItem item = Assert.Single(Assert.Single(back!.Profiles).Items);
        Assert.Equal(("rifle", 0f, 2), (item.Shortname, item.Weight, item.Maximum));
        Assert.Null(PdProto.Read<PdLootCollection>(new byte[] { 0xFF }));
    }

    [Fact]
    public void ReplaceFieldKeepsTheOtherFields()
    {
        var spline = new PdSpline { Name = "tram", Index = 3, Length = 12.5f };
        spline.Knots.Add(new PdKnot { Tension = 1f });
        spline.Knots.Add(new PdKnot { Tension = 2f });
        byte[] msg = PdProto.Write(spline);
        // Field 5 carries the knots, so two knots give two occurrences.
        Assert.Equal(2, PdProto.Fields(msg, 5).Count);

        byte[] knot = PdProto.Write(new PdKnot { Tension = 7f });
        // ReplaceField swaps every occurrence of field 5 for the one given knot, and Name, Index
        // and Length keep their values.
        byte[] replaced = PdProto.ReplaceField(msg, 5, new[] { knot });
        Assert.Equal(new[] { knot }, PdProto.Fields(replaced, 5));
        PdSpline back = PdProto.Read<PdSpline>(replaced)!;
        Assert.Equal(("tram", 3, 12.5f), (back.Name, back.Index, back.Length));
        Assert.Equal(7f, Assert.Single(back.Knots).Tension);
    }
}

/*
 * Decodes a gzip-compressed binary dump of world spawns into Spawn objects and filters them into
 * tree and bush lists. Read checks the header, reads a string table of prefab names, then reads
 * fixed-size records that point into that table, and mirrors positions and rotations along Z.
 * IsCurrent decompresses only the first four bytes to tell the newer header from the older one.
 * Foliage and Trees both start from category CatTrees and use IsTree to separate trees from other
 * prefabs in that category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// Бинарный дамп population.map plugin'а PopulationAtlas — спавны, обильные в мире.
/// Формат и декодер дублированы в PopulationAtlas.cs плагина, менять только парой.
/// </summary>
public static class PopulationFile
{
    /// <summary>
    /// Read accepts both Magic and MagicCurrent with the same record layout, while IsCurrent
    /// returns true only for MagicCurrent.
    /// </summary>
    public const uint Magic = 0x3150_4F52; // 'ROP1'
    public const uint MagicCurrent = 0x3250_4F52; // 'ROP2'
    /// <summary>
    /// IsTree, Foliage and Trees only check for CatTrees.
    /// </summary>
    public const int CatTrees = 0, CatBushes = 1, CatCollect = 3;

    /// <summary>Дамп текущей версии 'ROP2'.</summary>
    public static bool IsCurrent(string popPath)
    {
        try
        {
            // Any failure here, such as a missing file or a stream that is not gzip, is caught
            // below and gives false.
            using var gz = new GZipStream(File.OpenRead(popPath), CompressionMode.Decompress);
            var b = new byte[4];
            var got = 0;
            // One Read call may return fewer bytes than asked for, so the loop keeps reading until
            // it has four bytes or the stream ends.
            while (got < 4)
            {
                var r = gz.Read(b.AsSpan(got));
                if (r <= 0) break;
                got += r;
            }

            // If the stream ends before four bytes arrive, got stays below 4 and the result is
            // false.
            return got == 4 && BitConverter.ToUInt32(b) == MagicCurrent;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsTree(Spawn s)
    {
        if (s.Category != CatTrees) return false;
        // The name is lowercased so the substring tests ignore case; for example, "Cactus_A" is
        // rejected.
        var p = s.Prefab.ToLowerInvariant();
        return !p.Contains("cact") && !p.Contains("bush") && !p.Contains("dead_log");
    }

    public static List<(Vector3 Pos, float Height, bool Bush)> Foliage(List<Spawn> spawns)
    {
        var r = new List<(Vector3, float, bool)>();
        foreach (var s in spawns)
        {
            if (s.Category != CatTrees) continue;
            // Bushes fail IsTree but are kept here with the Bush flag set; a cactus or dead_log
            // prefab is dropped unless its name also contains "bush".
            var bush = s.Prefab.Contains("bush", StringComparison.OrdinalIgnoreCase);
            if (bush || IsTree(s))
                r.Add((s.Pos, MathF.Max(0.5f, s.Scale.Y), bush));
        }

        return r;
    }

    /// <summary>Деревья для plugin'а: pos + высота (Scale.Y, не меньше 0.5).</summary>
    public static List<(Vector3 Pos, float Height)> Trees(List<Spawn> spawns)
    {
        var r = new List<(Vector3, float)>();
        foreach (var s in spawns)
            if (IsTree(s))
                r.Add((s.Pos, MathF.Max(0.5f, s.Scale.Y)));
        return r;
    }

    public sealed class Spawn
    {
        public int Category;
        public string Prefab = "";
        public Vector3 Pos;
        public Quaternion Rot;
        public Vector3 Scale;
    }

    public static List<Spawn> Read(byte[] bytes)
    {
        var r = new List<Spawn>();
        // A truncated stream makes BinaryReader throw EndOfStreamException partway through, and
        // the partial list is not returned.
        using var gzs = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var br = new BinaryReader(gzs);
        var magic = br.ReadUInt32();
        if (magic != Magic && magic != MagicCurrent) throw new InvalidDataException("not a DorviTec population file");

        {
            var strs = new List<string>();
            var nStr = br.ReadInt32();
            // Each string carries the length prefix that BinaryReader.ReadString expects.
            for (int i = 0; i < nStr; i++) strs.Add(br.ReadString());
            var nSpawn = br.ReadInt32();
            {
                for (int i = 0; i < nSpawn; i++)
                {
                    // Each record is 43 bytes: a 1-byte category, a 2-byte prefab index, three
                    // position floats, four quaternion floats and three scale floats.
                    var cat = br.ReadByte();
                    var pi = br.ReadUInt16();
                    var px = br.ReadSingle(); var py = br.ReadSingle(); var pz = br.ReadSingle();
                    var qx = br.ReadSingle(); var qy = br.ReadSingle(); var qz = br.ReadSingle(); var qw = br.ReadSingle();
                    var sc = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    // A prefab index past the end of the string table gives an empty Prefab rather
                    // than an exception.
                    r.Add(new Spawn
                    {
                        Category = cat,
                        Prefab = pi < strs.Count ? strs[pi] : "",
                        Pos = new Vector3(px, py, -pz), // y-up левая рука → RustEdit y-up правая
                        Rot = new Quaternion(-qx, -qy, qz, qw),
                        Scale = sc,
                    });
                }
            }
        }

        return r;
    }
}

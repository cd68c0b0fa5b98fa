using System;
using System.IO;
using System.Text;

namespace RalleRex.MapIO;

/// <summary>
/// Reads a <c>.map</c> file by walking the protobuf wire format over an LZ4 chunk index.
/// It does not deserialize the whole <see cref="WorldData"/> in one go.
///
/// The size, maps, prefabs and paths are rebuilt. A map whose name starts with <see cref="ModelsPrefix"/>
/// is not read. Its data is recorded as an offset and a length into the chunk index, so it can be read
/// later. Every other map has its bytes read right away.
/// </summary>
public static class WorldFileLazy
{
    /// <summary>Name prefix of map entries whose data is kept as a range into the index rather than read.</summary>
    public const string ModelsPrefix = "rallerex.models";

    /// <summary>True for an entry whose data is kept lazily (its name starts with <see cref="ModelsPrefix"/>).</summary>
    public static bool IsLazyName(string name)
    {
        return name != null && name.StartsWith(ModelsPrefix, StringComparison.Ordinal);
    }

    public static WorldData Load(string path, out uint version, out long timestamp)
    {
        long at;
        using (FileStream fs = File.OpenRead(path))
        using (BinaryReader r = new BinaryReader(fs))
        {
            version = r.ReadUInt32();
            timestamp = 0;
            // A version 9 file has no timestamp, so timestamp stays 0 and the version is reported
            // as 10 from here on.
            if (version == 9)
                version = 10;
            else if (version == 10)
                timestamp = r.ReadInt64();
            else
                throw new InvalidDataException("Unsupported map version " + version + " (expected 9 or 10)");
            // The header is 4 bytes for version 9 and 12 bytes for version 10.
            at = fs.Position;                 // where the WorldSerialization bytes start
        }

        // Builds the chunk index over the compressed data that follows the header.
        Lz4ChunkIndex ix = Lz4ChunkIndex.Build(path, at);

        MapProto.Warm();

        WorldData world = new WorldData();
        Lz4IndexedStream s = new Lz4IndexedStream(ix);
        try
        {
            long size = s.Length;
            while (s.Position < size)
            {
                ulong tag = Var(s);
                // The low three bits are the wire type and the rest is the field number, so tag
                // 0x12 is field 2, wire type 2.
                int field = (int)(tag >> 3), wire = (int)(tag & 7);
                // Only field 1 as a varint is the size. Any other field that is not
                // length-delimited is skipped.
                if (field == 1 && wire == 0) { world.size = (uint)Var(s); continue; }
                if (wire != 2) { SkipField(s, wire); continue; }

                long len = (long)Var(s);
                // The end is fixed before the branch runs, so a branch that reads too little or
                // too far is corrected afterwards.
                long end = s.Position + len;
                switch (field)
                {
                case 2: world.maps.Add(ReadMapData(s, ix, s.Position, len)); break;
                case 3: world.prefabs.Add(ReadPrefab(s, end)); break;
                case 4:
                    using (MemoryStream ps = new MemoryStream(Bytes(s, len), false))
                        world.paths.Add(ProtoBuf.Serializer.Deserialize<PathData>(ps));
                    break;
                default: break;
                }
                // Exact regardless of how much of the submessage the matching branch consumed.
                s.Position = end;
            }
            return world;
        }
        finally
        {
            s.Dispose();
        }
    }

    // A MapData is its name and its bytes. The name is always read. The data field's position and length are
    // noted while scanning, and once the name is known the data is either recorded as a lazy range or read.
    private static MapData ReadMapData(Lz4IndexedStream s, Lz4ChunkIndex ix, long at, long len)
    {
        MapData map = new MapData();
        long dataAt = -1;
        long dataLen = 0;
        long end = at + len;
        while (s.Position < end)
        {
            ulong tag = Var(s);
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            if (wire != 2) { SkipField(s, wire); continue; }

            long n = (long)Var(s);
            if (field == 1)
            {
                map.name = Encoding.UTF8.GetString(Bytes(s, n));
            }
            else
            {
                if (field == 2)
                {
                    // The name may come after the data, so only the data's place is noted here. If
                    // field 2 repeats, the last one wins.
                    dataAt = s.Position;
                    dataLen = n;
                }
                // The data is skipped for now, and every unknown length-delimited field is skipped
                // as well.
                s.Skip(n);
            }
        }

        if (dataAt >= 0)
        {
            if (IsLazyName(map.name))
            {
                // Not read: recorded as a range into the index.
                map.LazyIndex = ix;
                map.LazyOffset = dataAt;
                map.LazyLength = dataLen;
            }
            else
            {
                // This seeks back to the noted data once the name has ruled out lazy loading.
                s.Position = dataAt;
                map.data = Bytes(s, dataLen);
            }
        }
        else
        {
            map.data = IsLazyName(map.name) ? null : Array.Empty<byte>();
        }
        if (map.data == null && !map.IsLazy)
            map.data = Array.Empty<byte>();                  // field omitted entirely
        return map;
    }

    // A prefab's category, id, position, rotation and scale are read; every other field is skipped via its
    // wire type.
    private static PrefabData ReadPrefab(Lz4IndexedStream s, long end)
    {
        PrefabData p = new PrefabData();

        while (s.Position < end)
        {
            ulong tag = Var(s);
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            switch (field)
            {
            // A known field number with an unexpected wire type falls through to SkipField. It is
            // not misread.
            case 1: if (wire == 2) { p.category = Encoding.UTF8.GetString(Bytes(s, (long)Var(s))); continue; } break;
            case 2: if (wire == 0) { p.id = (uint)Var(s); continue; } break;
            case 3: if (wire == 2) { p.position = ReadVector(s); continue; } break;
            case 4: if (wire == 2) { p.rotation = ReadVector(s); continue; } break;
            case 5: if (wire == 2) { p.scale    = ReadVector(s); continue; } break;
            default: break;
            }
            SkipField(s, wire);
        }

        return p;
    }

    // A VectorData is a varint length and three floats, read in place from the stream.
    private static VectorData ReadVector(Lz4IndexedStream s)
    {
        long len = (long)Var(s);
        return ReadVectorBody(s, new VectorData(), s.Position + len);
    }

    private static VectorData ReadVectorBody(Lz4IndexedStream s, VectorData v, long end)
    {
        while (s.Position < end)
        {
            ulong tag = Var(s);
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            // Only fixed32 fields hold floats. A fixed32 field with a number other than 1 to 3 is
            // read and dropped.
            if (wire == 5)
            {
                float f = Fixed32(s);
                if      (field == 1) v.x = f;
                else if (field == 2) v.y = f;
                else if (field == 3) v.z = f;
            }
            else SkipField(s, wire);
        }
        return v;
    }

    private static float Fixed32(Lz4IndexedStream s)
    {
        int a = s.ReadByte(), b = s.ReadByte(), c = s.ReadByte(), d = s.ReadByte();
        // ReadByte returns -1 at the end, so the OR is negative if any of the four reads failed.
        if ((a | b | c | d) < 0) throw new EndOfStreamException("map ends in a float");
        // The bytes are little-endian, so 00 00 80 3F gives 1.0f.
        return BitConverter.Int32BitsToSingle(a | (b << 8) | (c << 16) | (d << 24));
    }

    private static byte[] Bytes(Lz4IndexedStream s, long n)
    {
        // A varint above long.MaxValue casts to a negative length. Both that and an oversized
        // length are rejected before allocating.
        if (n < 0 || n > 0x7FFFFFBF)
            throw new InvalidDataException("map entry of " + n + " bytes is too large to hold");
        byte[] b = new byte[n];
        int at = 0;
        while (at < n)
        {
            // Read can return fewer bytes than asked for, so this loops until the buffer is full.
            int got = s.Read(b, at, (int)n - at);
            if (got <= 0) throw new EndOfStreamException("map ends early");
            at += got;
        }
        return b;
    }

    private static void SkipField(Lz4IndexedStream s, int wire)
    {
        switch (wire)
        {
        case 0: Var(s); break;
        case 1: s.Skip(8); break;
        case 2: s.Skip((long)Var(s)); break;
        case 5: s.Skip(4); break;
        // Group wire types 3 and 4, and the undefined 6 and 7, cannot be skipped by length.
        default: throw new InvalidDataException("protobuf wire type " + wire + " in a map");
        }
    }

    // Reads a protobuf varint from the stream, one byte at a time.
    private static ulong Var(Lz4IndexedStream s)
    {
        ulong result = 0;
        // This reads at most ten bytes. Bytes AC 02 give 0x2C | (0x02 << 7) = 300.
        for (int shift = 0; shift < 64; shift += 7)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException("map ends in a varint");
            result |= ((ulong)(b & 0x7F)) << shift;
            if ((b & 0x80) == 0) return result;
        }
        throw new InvalidDataException("varint too long");
    }
}

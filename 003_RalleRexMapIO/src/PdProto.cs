/*
 * Declares the protobuf-net contracts for map data, such as blocks and connections, terrain and
 * topology layers, loot, vending and kit profiles, splines and server path networks, together with
 * a named-entry container. The PdProto helpers bridge these types and raw bytes. Read and Write
 * call MapProto.Warm before every protobuf-net call. ReplaceField and Fields work straight on the
 * protobuf wire format, so one top-level field can be read or swapped without building the full
 * object graph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;

namespace RalleRex.MapIO
{
    [Serializable]
    [ProtoContract]
    public class PBConnection
    {
        [ProtoMember(1)] public string fullPath;
        [ProtoMember(2)] public VectorData position;
        [ProtoMember(3)] public bool input;
        [ProtoMember(4)] public int connectedTo;
        [ProtoMember(5)] public int type;
    }

    [Serializable]
    [ProtoContract]
    public class PBBlockList
    {
        [ProtoMember(1)] public List<PBBlockData> list = new();
    }

    [Serializable]
    [ProtoContract]
    public class PBBlockData
    {
        [ProtoMember(1)] public PrefabData prefabData;
        [ProtoMember(2)] public int grade;
        [ProtoMember(20)] public ulong rbSkin;
        [ProtoMember(21)] public uint rbColour;
        [ProtoMember(22)] public ulong rbWall0;
        [ProtoMember(23)] public ulong rbWall1;
    }

    [Serializable]
    [ProtoContract]
    public class PBOptions
    {
        [ProtoMember(1)] public int Radius;
        [ProtoMember(2)] public int Fade;
        [ProtoMember(3)] public int SplatMask;
        [ProtoMember(4)] public int BiomeMask;
        [ProtoMember(5)] public int TopologyMask;
    }

    [Serializable]
    [ProtoContract]
    public class PBTerrLayer
    {
        [ProtoMember(1)] public int kind;
        [ProtoMember(2)] public int w;
        [ProtoMember(3)] public int h;
        [ProtoMember(4)] public int channels = 1;
        [ProtoMember(5)] public float x0;
        [ProtoMember(6)] public float z0;
        [ProtoMember(7)] public float spacing;
        [ProtoMember(8)] public byte[] data = Array.Empty<byte>();
    }

    [ProtoContract]
    public class PdTopoLayer
    {
        [ProtoMember(1)] public string Name;
        [ProtoMember(2)] public string[] Layers;
        [ProtoMember(3)] public byte[] Data;
    }
    [ProtoContract]
    public class PdTopoCollection { [ProtoMember(1)] public List<PdTopoLayer> Layers = new(); }

    [ProtoContract]
    public class PdLootItem
    {
        [ProtoMember(1)] public string Shortname;
        [ProtoMember(2)] public int Minimum;
        [ProtoMember(3)] public int Maximum;
        [ProtoMember(4)] public bool Blueprint;
        [ProtoMember(5)] public ulong SkinId;
        /// <summary>
        /// IsRequired makes protobuf-net write this member even when it is 0. Otherwise a zero
        /// weight would be skipped on write and come back as the 1f initializer on read, because
        /// the constructor runs before fields are applied. The same holds for every IsRequired
        /// member with a non-zero initializer below.
        /// </summary>
        [ProtoMember(6, IsRequired = true)] public float Weight = 1f;
        [ProtoMember(7)] public string ItemName;
        [ProtoMember(8)] public string ItemText;
        [ProtoMember(9, IsRequired = true)] public float MinCondition = 1f;
        [ProtoMember(10, IsRequired = true)] public float MaxCondition = 1f;
    }
    [ProtoContract]
    public class PdLootProfile
    {
        [ProtoMember(1)] public string Filename = "";
        [ProtoMember(2)] public List<PdLootItem> Items = new();
        [ProtoMember(3, IsRequired = true)] public int RespawnMin = 1;
        [ProtoMember(4, IsRequired = true)] public int RespawnMax = 1;
        [ProtoMember(5, IsRequired = true)] public int RefreshMin = 1;
        [ProtoMember(6, IsRequired = true)] public int RefreshMax = 1;
        [ProtoMember(7, IsRequired = true)] public int AmountMin = 1;
        [ProtoMember(8, IsRequired = true)] public int AmountMax = 1;
    }
    [ProtoContract]
    public class PdLootCollection { [ProtoMember(1)] public List<PdLootProfile> Profiles = new(); }

    [ProtoContract]
    public class PdVendItem
    {
        [ProtoMember(1)] public string Sell;
        [ProtoMember(2, IsRequired = true)] public int SellAmount = 1;
        [ProtoMember(3)] public bool SellBp;
        [ProtoMember(4)] public string Currency;
        [ProtoMember(5, IsRequired = true)] public int CurrencyAmount = 1;
        [ProtoMember(6)] public bool CurrencyBp;
        [ProtoMember(7, IsRequired = true)] public int Weight = 1;
        /// <summary>
        /// A stored MaxStock of 0 survives a round trip only because IsRequired forces it to be
        /// written. Without it, reading would restore the -1 initializer.
        /// </summary>
        [ProtoMember(8, IsRequired = true)] public int MaxStock = -1;
        [ProtoMember(9, IsRequired = true)] public int RefillAmount = 1;
        [ProtoMember(10, IsRequired = true)] public float RefillDelay = 10f;
    }
    [ProtoContract]
    public class PdVendProfile
    {
        [ProtoMember(1)] public string Filename = "";
        [ProtoMember(2)] public List<PdVendItem> Items = new();
        [ProtoMember(3)] public bool NoDynamicPrice;
    }
    [ProtoContract]
    public class PdVendCollection { [ProtoMember(1)] public List<PdVendProfile> Profiles = new(); }

    [ProtoContract]
    public class PdKitItem
    {
        [ProtoMember(1)] public int Slot;
        [ProtoMember(2)] public string Shortname;
        [ProtoMember(3, IsRequired = true)] public int Amount = 1;
        [ProtoMember(4)] public ulong SkinId;
        [ProtoMember(5)] public bool Blueprint;
        [ProtoMember(6, IsRequired = true)] public float Condition = 1f;
    }
    [ProtoContract]
    public class PdKitProfile
    {
        [ProtoMember(1)] public string Filename = "";
        [ProtoMember(2)] public List<PdKitItem> Wear = new();
        [ProtoMember(3)] public List<PdKitItem> Belt = new();
        [ProtoMember(4)] public List<PdKitItem> Main = new();
    }
    [ProtoContract]
    public class PdKitCollection { [ProtoMember(1)] public List<PdKitProfile> Profiles = new(); }

    [ProtoContract]
    public class PdKnot : Extensible
    {
        [ProtoMember(1)] public VectorData Position;
        [ProtoMember(2)] public VectorData TangentIn;
        [ProtoMember(3)] public VectorData TangentOut;
        [ProtoMember(5)] public int TangentMode;
        [ProtoMember(6)] public float Tension;
    }

    [ProtoContract]
    public class PdSpline : Extensible
    {
        [ProtoMember(1)] public string Name;
        [ProtoMember(2)] public uint EntityId;
        [ProtoMember(3)] public int Index;
        [ProtoMember(4)] public bool Closed;
        [ProtoMember(5)] public List<PdKnot> Knots = new();
        [ProtoMember(6)] public float Length;
    }

    [ProtoContract]
    public class PdOcean
    {
        [ProtoMember(1)] public List<VectorData> Points = new();
        [ProtoMember(2)] public float Spacing;
    }

    [ProtoContract]
    public class PdApcNode
    {
        [ProtoMember(1)] public VectorData Position;
        [ProtoMember(2)] public List<int> Links = new();
    }
    [ProtoContract]
    public class PdApcInterest
    {
        [ProtoMember(1)] public VectorData Position;
        [ProtoMember(2)] public int NearestNode;
    }
    [ProtoContract]
    public class PdApcSettings
    {
        [ProtoMember(1, IsRequired = true)] public int Count = 1;
        [ProtoMember(2)] public float RespawnMinutes;
        [ProtoMember(3, IsRequired = true)] public int Crates = -1;
        /// <summary>
        /// A false value is written because of IsRequired. Otherwise it would be omitted and read
        /// back as the true initializer.
        /// </summary>
        [ProtoMember(4, IsRequired = true)] public bool Scientists = true;
        [ProtoMember(5, IsRequired = true)] public bool RoadSpawned = true;
    }
    [ProtoContract]
    public class PdApcNet
    {
        [ProtoMember(1)] public List<PdApcNode> Nodes = new();
        [ProtoMember(2)] public List<PdApcInterest> InterestNodes = new();
        [ProtoMember(4)] public PdApcSettings Settings;
        [ProtoMember(5)] public float Spacing;
    }

    [ProtoContract]
    public class PdCargoNode { [ProtoMember(1)] public VectorData Position; }
    [ProtoContract]
    public class PdCargoStop
    {
        [ProtoMember(1)] public List<PdCargoNode> Nodes = new();
        [ProtoMember(2)] public VectorData DockPosition;
        [ProtoMember(3)] public float DockYaw;
    }

    [ProtoContract]
    public class PdNpcNode : Extensible
    {
        [ProtoMember(1)] public VectorData Position;
        [ProtoMember(2)] public int Segment;
        [ProtoMember(3)] public float Distance;
        [ProtoMember(5)] public int Speed;
    }

    [ProtoContract]
    public class PdNpcSegment : Extensible
    {
        [ProtoMember(1)] public int Segment;
        [ProtoMember(3)] public float Start;
        [ProtoMember(4)] public float Length;
        [ProtoMember(5)] public List<int> Nodes = new();
        [ProtoMember(6)] public int Speed;
    }

    [ProtoContract]
    public class PdNpcStop : Extensible
    {
        [ProtoMember(1)] public VectorData Position;
        [ProtoMember(2)] public VectorData StopPosition;
        [ProtoMember(3)] public int Node;
        [ProtoMember(4)] public float Distance;
        [ProtoMember(5)] public float WaitTime;
    }

    [ProtoContract]
    public class PdNpcPath : Extensible
    {
        [ProtoMember(1)] public uint EntityId;
        [ProtoMember(2)] public int Index;
        [ProtoMember(3)] public string Name;
        [ProtoMember(4)] public bool Closed;
        [ProtoMember(5)] public int AtEnd;
        [ProtoMember(6)] public float Length;
        [ProtoMember(7)] public float Spacing;
        [ProtoMember(8)] public List<PdNpcNode> Nodes = new();
        [ProtoMember(9)] public List<PdNpcSegment> Segments = new();
        [ProtoMember(10)] public List<PdNpcStop> Stops = new();
        [ProtoMember(11)] public PdSpline Curve;
    }

    [ProtoContract]
    public class PdServerPaths
    {
        /// <summary>
        /// Version is always emitted because of IsRequired. A new instance starts at 3.
        /// </summary>
        [ProtoMember(1, IsRequired = true)] public int Version = 3;
        [ProtoMember(2)] public List<PdOcean> Ocean = new();
        [ProtoMember(3)] public List<PdApcNet> Apc = new();
        [ProtoMember(4)] public List<PdCargoStop> Cargo = new();
        [ProtoMember(5)] public List<PdSpline> Splines = new();
        [ProtoMember(6)] public List<PdNpcPath> Npc = new();
    }

    public static class PdProto
    {
        /// <summary>
        /// Returns null, not an empty object, for null or zero-length input, and also when
        /// deserialization throws for any reason. Callers therefore see null for both missing and
        /// unreadable data.
        /// </summary>
        public static T Read<T>(byte[] data) where T : class
        {
            if (data == null || data.Length == 0) return null;
            MapProto.Warm();
            try { using var m = new MemoryStream(data, false); return Serializer.Deserialize<T>(m); }
            catch { return null; }
        }

        /// <summary>
        /// Has no catch, so serializer exceptions reach the caller, unlike Read.
        /// </summary>
        public static byte[] Write<T>(T v)
        {
            MapProto.Warm();
            using var m = new MemoryStream();
            Serializer.Serialize(m, v);
            return m.ToArray();
        }

        /// <summary>Replace one field in a serialized message without decoding it. The other fields
        /// are copied through verbatim.</summary>
        public static byte[] ReplaceField(byte[] msg, int field, IEnumerable<byte[]> values, byte[] head = null)
        {
            // Output order is every kept field in its original order, then the new values.
            // Protobuf readers accept fields in any order, so moving the replaced field to the end
            // does not change its meaning.
            using var o = new MemoryStream();
            if (msg == null || msg.Length == 0)
            {
                // head is written only when there is no existing message, so it acts as a starting
                // body for a fresh message and is ignored otherwise.
                if (head != null) o.Write(head, 0, head.Length);
            }
            else
            {
                int i = 0;
                while (i < msg.Length)
                {
                    // start marks the tag's first byte, so a kept field is copied with its tag and
                    // payload intact.
                    int start = i;
                    ulong tag = Varint(msg, ref i);
                    // The low three bits of the tag hold the wire type and the rest hold the field
                    // number. Group wire types 3 and 4 fall to the default case and throw.
                    int type = (int)(tag & 7);
                    switch (type)
                    {
                        case 0: Varint(msg, ref i); break;
                        case 1: i += 8; break;
                        case 2: { int n = Length(msg, ref i); i += n; break; }
                        case 5: i += 4; break;
                        default: throw new InvalidDataException("unsupported wire type " + type);
                    }
                    // The fixed-width skips do not check bounds themselves, so this catches an 8-
                    // or 4-byte value that would run past the end.
                    if (i > msg.Length) throw new InvalidDataException("truncated message");
                    // Every occurrence of the target field is dropped, whatever its wire type, so
                    // repeated entries all go before the new values are appended.
                    if ((int)(tag >> 3) != field) o.Write(msg, start, i - start);
                }
            }
            foreach (var v in values)
            {
                // Each value becomes its own length-delimited entry. For field 4 the tag is (4 <<
                // 3) | 2 = 34, written as the single byte 0x22, then the length, then the bytes.
                // An empty values sequence simply removes the field.
                PutVarint(o, (((ulong)field) << 3) | 2);
                PutVarint(o, (ulong)v.Length);
                o.Write(v, 0, v.Length);
            }
            return o.ToArray();
        }

        /// <summary>
        /// Collects the payload of each length-delimited occurrence of the field at the top level,
        /// in message order. Each payload is copied into a new array. Entries with that number but
        /// another wire type are skipped, and a null message yields an empty list.
        /// </summary>
        public static List<byte[]> Fields(byte[] msg, int field)
        {
            var r = new List<byte[]>();
            if (msg == null) return r;
            int i = 0;
            while (i < msg.Length)
            {
                ulong tag = Varint(msg, ref i);
                int type = (int)(tag & 7);
                switch (type)
                {
                    case 0: Varint(msg, ref i); break;
                    case 1: i += 8; break;
                    case 5: i += 4; break;
                    case 2:
                    {
                        int n = Length(msg, ref i);
                        // AsSpan(...).ToArray() copies the bytes, so changing a returned array
                        // leaves msg untouched. Length has already checked that i + n lies within
                        // msg.
                        if ((int)(tag >> 3) == field) r.Add(msg.AsSpan(i, n).ToArray());
                        i += n;
                        break;
                    }
                    default: throw new InvalidDataException("unsupported wire type " + type);
                }
            }
            return r;
        }

        /// <summary>
        /// Decodes a base-128 varint at i and moves i past it. Each byte gives 7 low-order bits and
        /// its high bit marks continuation. For example, 0xAC 0x02 gives 0x2C + (2 &lt;&lt; 7) =
        /// 300.
        /// </summary>
        private static ulong Varint(byte[] b, ref int i)
        {
            ulong v = 0; int shift = 0;
            while (true)
            {
                if (i >= b.Length) throw new InvalidDataException("truncated varint");
                byte c = b[i++];
                v |= ((ulong)(c & 0x7F)) << shift;
                if ((c & 0x80) == 0) return v;
                shift += 7;
                // shift reaches 63 after nine continuation bytes, so a tenth byte that still
                // continues throws. This caps a varint at ten bytes.
                if (shift > 63) throw new InvalidDataException("bad varint");
            }
        }

        private static int Length(byte[] b, ref int i)
        {
            ulong n = Varint(b, ref i);
            // Comparing against the bytes left after the length prefix rejects lengths past the
            // buffer end. Because the remaining count is an int, the cast below cannot overflow.
            if (n > (ulong)(b.Length - i)) throw new InvalidDataException("truncated message");
            return (int)n;
        }

        /// <summary>
        /// Encodes the inverse of Varint by writing the low 7 bits with the high bit set until
        /// fewer than 8 bits remain. For example, 300 is written as 0xAC then 0x02, and 0 as the
        /// single byte 0x00.
        /// </summary>
        private static void PutVarint(Stream o, ulong v)
        {
            while (v >= 0x80) { o.WriteByte((byte)(v | 0x80)); v >>= 7; }
            o.WriteByte((byte)v);
        }
    }

    [ProtoContract]
    public class ProtectedEntry
    {
        [ProtoMember(1)] public string name;
        [ProtoMember(2)] public byte[] data = Array.Empty<byte>();
    }

    [ProtoContract]
    public class ProtectedContainer
    {
        /// <summary>
        /// size starts at 4000 on a new instance. It has no IsRequired, so a stored 0 is omitted
        /// and reads back as 4000.
        /// </summary>
        [ProtoMember(1)] public uint size = 4000;
        [ProtoMember(2)] public uint terrainRes;
        [ProtoMember(3)] public uint textureRes;
        [ProtoMember(4)] public List<ProtectedEntry> entries = new();
    }
}

using System.IO;
using K4os.Compression.LZ4;
using RalleRex.MapIO;

namespace DorviTec.Tests;

/// <summary>Writes a <c>.map</c> file the way WorldFileLazy reads it, for tests.</summary>
internal static class MapFileWriter
{
    /// <summary>
    /// Header (version, and for version 10 the timestamp), then the serialized world cut into chunks of
    /// <paramref name="chunk"/> bytes; even chunks are LZ4 blocks, odd ones stored, so both kinds are read.
    /// </summary>
    public static void Write(string path, WorldData world, uint version = 10, long timestamp = 0, int chunk = 4096)
    {
        byte[] body = PdProto.Write(world);
        using FileStream fs = File.Create(path);
        using BinaryWriter w = new BinaryWriter(fs);
        w.Write(version);
        if (version == 10) w.Write(timestamp);
        for (int at = 0, i = 0; at < body.Length; at += chunk, i++)
        {
            int n = System.Math.Min(chunk, body.Length - at);
            if (i % 2 == 0)
            {
                byte[] packed = new byte[LZ4Codec.MaximumOutputSize(n)];
                int m = LZ4Codec.Encode(body, at, n, packed, 0, packed.Length);
                Var(fs, 1); Var(fs, (ulong)n); Var(fs, (ulong)m);
                fs.Write(packed, 0, m);
            }
            else
            {
                Var(fs, 0); Var(fs, (ulong)n);
                fs.Write(body, at, n);
            }
        }
    }

    private static void Var(Stream s, ulong v)
    {
        while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
        s.WriteByte((byte)v);
    }
}

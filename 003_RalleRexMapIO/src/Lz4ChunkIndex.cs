using System.Collections.Generic;
using System.IO;

namespace RalleRex.MapIO;

/// <summary>
/// Where each chunk of a map's chunked LZ4 body sits in the file and which part of the uncompressed stream it holds.
/// Each chunk is <c>varint flags</c> (bit 0 = LZ4 block, else stored), <c>varint originalLength</c>,
/// <c>varint compressedLength</c> (compressed chunks only) and the payload. The end of the file between chunks ends
/// the stream. Immutable once built, so lazy entries share one index across threads.
/// </summary>
public sealed class Lz4ChunkIndex
{
    /// <summary>One chunk: payload place in the file, packed length, uncompressed start and size, and its kind.</summary>
    internal readonly record struct Chunk(long FileOffset, int Packed, long Start, int Size, bool Compressed);

    /// <summary>The file the chunks are read from.</summary>
    public string Path { get; }
    /// <summary>Length of the whole uncompressed stream.</summary>
    public long Length { get; }
    internal readonly Chunk[] Chunks;

    private Lz4ChunkIndex(string path, Chunk[] chunks, long length)
    {
        Path = path; Chunks = chunks; Length = length;
    }

    /// <summary>Walks the chunk headers from <paramref name="at"/> (the end of the file header) without decoding any payload.</summary>
    public static Lz4ChunkIndex Build(string path, long at)
    {
        var chunks = new List<Chunk>();
        long total = 0;
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
        {
            long fileLen = fs.Length;
            fs.Position = at;
            while (fs.Position < fileLen)
            {
                ulong flags = Var(fs);
                bool compressed = (flags & 1) != 0;
                long size = Len(Var(fs));
                long packed = compressed ? Len(Var(fs)) : size;
                long payload = fs.Position;
                if (payload + packed > fileLen) throw new EndOfStreamException("map chunk runs past the end of the file");
                chunks.Add(new Chunk(payload, (int)packed, total, (int)size, compressed));
                total += size;
                fs.Position = payload + packed;
            }
        }
        return new Lz4ChunkIndex(path, chunks.ToArray(), total);
    }

    /// <summary>The chunk holding uncompressed position <paramref name="pos"/> (0 &lt;= pos &lt; Length): the last one
    /// starting at or before it, so empty chunks are passed over.</summary>
    internal int ChunkAt(long pos)
    {
        int lo = 0, hi = Chunks.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) >> 1;
            if (Chunks[mid].Start <= pos) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    // A chunk length must fit one array.
    private static long Len(ulong v)
    {
        if (v > 0x7FFFFFC7) throw new InvalidDataException("map chunk of " + v + " bytes is too large");
        return (long)v;
    }

    private static ulong Var(Stream s)
    {
        ulong result = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException("map ends in a chunk header");
            result |= ((ulong)(b & 0x7F)) << shift;
            if ((b & 0x80) == 0) return result;
        }
        throw new InvalidDataException("varint too long");
    }
}

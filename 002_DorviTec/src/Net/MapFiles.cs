using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace DorviTec.Net;

public static class MapFiles
{
    /// <summary>
    /// Lowercase, the form Finish compares with string equality and the cache stores.
    /// </summary>
    public static string Hex(byte[] h) => Convert.ToHexString(h).ToLowerInvariant();

    public static string Sha1OfFile(string path)
    {
        // Size and mtime are taken before hashing and compared after it.
        var fi = new FileInfo(path);
        if (MapHashCache.TryGet(fi, out var cached)) return cached!;
        string hash;
        // FileShare.Delete lets the map be replaced or removed while it's being hashed.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20, FileOptions.SequentialScan))
            hash = Hex(SHA1.HashData(fs));
        var after = new FileInfo(path);
        // A file that changed while being hashed still returns its hash, but it isn't memoized
        // under a size and mtime it wasn't computed from.
        if (after.Exists && after.Length == fi.Length && after.LastWriteTimeUtc == fi.LastWriteTimeUtc)
            MapHashCache.Put(fi, hash);
        return hash;
    }

    public static byte[] Sha1BytesOfFile(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        return SHA1.HashData(fs);
    }

    public static bool SameBytes(string a, string b)
    {
        var fia = new FileInfo(a); var fib = new FileInfo(b);
        // A length mismatch answers without reading a byte.
        if (!fia.Exists || !fib.Exists || fia.Length != fib.Length) return false;
        using var x = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        using var y = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        var bufA = new byte[1 << 20]; var bufB = new byte[1 << 20];
        while (true)
        {
            // ReadAtLeast fills the whole buffer unless at end of file, so equal files yield equal
            // counts. Differing counts mean a file changed underneath.
            int na = x.ReadAtLeast(bufA, bufA.Length, false);
            int nb = y.ReadAtLeast(bufB, bufB.Length, false);
            if (na != nb) return false;
            if (na == 0) return true;
            if (!bufA.AsSpan(0, na).SequenceEqual(bufB.AsSpan(0, nb))) return false;
        }
    }
}

/// <summary>Ranged reads off a map file that may be replaced mid-serve: the
/// handle stays on the file that was opened, so a reload can't serve bytes
/// from a different map than the one announced.</summary>
public sealed class MapFileReader : IDisposable
{
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _h;
    public readonly long Length;
    public readonly string Path;

    public MapFileReader(string path)
    {
        Path = path;
        _h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, FileOptions.None);
        Length = RandomAccess.GetLength(_h);
    }

    public int Read(long offset, Span<byte> dst)
    {
        // Offsets at or past the end read nothing. A short tail is trimmed to what's left.
        if (offset < 0 || offset >= Length) return 0;
        if (dst.Length > Length - offset) dst = dst[..(int)(Length - offset)];
        int got = 0;
        // RandomAccess.Read may return fewer bytes than asked. A zero return means the file is
        // shorter than Length now, so it stops there.
        while (got < dst.Length)
        {
            int n = RandomAccess.Read(_h, dst[got..], offset + got);
            if (n <= 0) break;
            got += n;
        }
        return got;
    }

    public void Dispose() => _h.Dispose();
}

/// <summary>
/// Budgeted part-file download. Chunks may go by any lane and land out of
/// order; bytes are hashed in tandem on the common sequential path (held-back
/// chunks are re-read once, and only if they can merge without a gap), so
/// completing is a rename rather than a second pass over everything.
/// </summary>
public sealed class MapFileWriter : IDisposable
{
    public readonly string Target, Part;
    public readonly long Length;
    private Microsoft.Win32.SafeHandles.SafeFileHandle? _h;
    private readonly IncrementalHash _sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
    private readonly SortedDictionary<long, int> _ahead = new();
    private long _hashed;
    private bool _gap;
    private byte[]? _back;
    public long Written { get; private set; }

    public MapFileWriter(string target, long length)
    {
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        Target = target;
        Part = target + ".part";
        Length = length;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        // Create truncates any leftover part file, so each writer starts from empty.
        _h = File.OpenHandle(Part, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, FileOptions.None);
    }

    public static long FreeSpace(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch { return long.MaxValue; } // unknown volume: let the short write surface instead
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        if (_h == null) throw new ObjectDisposedException(nameof(MapFileWriter));
        // Written as offset > Length - data.Length so offset + length can't overflow.
        if (offset < 0 || offset > Length - data.Length)
            throw new IOException($"chunk at {offset} (+{data.Length}) is outside the file ({Length} bytes)");
        RandomAccess.Write(_h, data, offset);
        // Counts every write, so resent or overlapping chunks count again.
        Written += data.Length;
        // Only a chunk starting exactly at the hashed edge extends the hash. Chunks behind it are
        // neither hashed nor held.
        if (offset == _hashed)
        {
            _sha.AppendData(data);
            _hashed += data.Length;
            // Drains held chunks that now start exactly at the edge, reading them back from disk.
            while (_ahead.Remove(_hashed, out int n))
            {
                if (_back == null || _back.Length < n) _back = new byte[Math.Max(n, 1 << 16)];
                // A short read back ends incremental hashing. Finish re-reads the whole file.
                if (RandomAccess.Read(_h, _back.AsSpan(0, n), _hashed) != n) { _gap = true; break; }
                _sha.AppendData(_back, 0, n);
                _hashed += n;
            }
        }
        else if (offset > _hashed) // a hostile peer can claim arbitrary gaps: cap the bookkeeping
        {
            if (_ahead.Count < 1_000_000) _ahead[offset] = data.Length;
            else _gap = true; // stop hashing incrementally; the whole-file check still decides
        }
        else _gap = true; // bytes behind the edge may differ from what was hashed
    }

    public bool Finish(string expectedSha1)
    {
        if (_h == null) return false;
        var actual = RandomAccess.GetLength(_h);
        // The part is closed before it's re-read with FileShare.Read and before the rename.
        _h.Dispose(); _h = null;
        // The running hash is used only if every byte went through it in order. A length mismatch
        // skips hashing.
        string got = actual != Length ? "" :
            !_gap && _ahead.Count == 0 && _hashed == Length ? MapFiles.Hex(_sha.GetHashAndReset()) :
            MapFiles.Hex(MapFiles.Sha1BytesOfFile(Part));
        // A rejected download leaves no part file behind.
        if (got != expectedSha1) { TryDelete(Part); return false; }
        File.Move(Part, Target, overwrite: true);
        // Seeds the cache so announcing this map later doesn't re-hash it.
        MapHashCache.Put(new FileInfo(Target), got);
        return true;
    }

    private static void TryDelete(string p) { try { File.Delete(p); } catch { } }

    public void Dispose()
    {
        _sha.Dispose();
        // After Finish the handle is null, so Dispose leaves the moved or deleted file alone.
        if (_h == null) return;
        _h.Dispose(); _h = null;
        TryDelete(Part);
    }
}

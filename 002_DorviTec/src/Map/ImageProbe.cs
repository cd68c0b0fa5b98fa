/*
 * Identifies an image held in a slice of a byte array by its leading signature bytes, then reads
 * its pixel width and height from that format's header. Read checks the slice bounds and then
 * tries PNG, JPEG and WebP in turn. Each branch sets kind before it validates anything, so a
 * failed read can still report the format it recognised. Every false return sets why to a short
 * reason.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// Tells PNG, JPEG or WebP apart by the image's bytes rather than by its name or declared type,
/// and reads its width and height from the header. On failure <c>why</c> says what was wrong.
/// </summary>
public static class ImageProbe
{
    public static bool Read(byte[] d, int off, int len,
        out GlbImageKind kind, out int width, out int height, out string why)
    {
        // Out parameters must be assigned on every path, so failures leave these defaults unless a
        // branch has already changed them.
        kind = GlbImageKind.Png; width = 0; height = 0; why = null;
        if (len < 16) { why = "too short"; return false; }
        // The long cast keeps off + len from wrapping: off = int.MaxValue with len = 16 would
        // overflow int and pass the check.
        if (off < 0 || (long)off + len > d.Length) { why = "out of range"; return false; }
        var s = d.AsSpan(off, len);
        if (s[0] == 0x89 && s[1] == 0x50 && s[2] == 0x4E && s[3] == 0x47)
        {
            // IHDR must be the first chunk, with its type at bytes 12 to 15 and big-endian width
            // and height at 16 and 20, so 24 bytes are needed.
            if (len < 24 || s[12] != (byte)'I' || s[13] != (byte)'H' || s[14] != (byte)'D' || s[15] != (byte)'R')
            { why = "PNG without IHDR"; return false; }
            kind = GlbImageKind.Png;
            uint pw = BinaryPrimitives.ReadUInt32BigEndian(s.Slice(16, 4));
            uint ph = BinaryPrimitives.ReadUInt32BigEndian(s.Slice(20, 4));
            // Rejecting values above int.MaxValue lets the int casts below keep the value.
            if (pw == 0 || ph == 0 || pw > int.MaxValue || ph > int.MaxValue) { why = "PNG dimensions"; return false; }
            width = (int)pw; height = (int)ph; return true;
        }
        if (s[0] == 0xFF && s[1] == 0xD8)
        {
            kind = GlbImageKind.Jpeg;
            int p = 2, frames = 0;
            // Scanning stops at end of image, at start of scan, or when fewer than four bytes
            // remain.
            while (p + 4 <= s.Length)
            {
                if (s[p] != 0xFF) { why = "JPEG marker"; return false; }
                while (p < s.Length && s[p] == 0xFF) p++;
                if (p >= s.Length) break;
                byte c = s[p++];
                if (c == 0xD9 || c == 0xDA) break; // end, or the image data itself
                if (c >= 0xD0 && c <= 0xD8 || c == 0x01) continue; // stand-alone
                if (p + 2 > s.Length) break;
                int segLen = BinaryPrimitives.ReadUInt16BigEndian(s.Slice(p, 2));
                if (segLen < 2) { why = "JPEG segment length"; return false; }
                // Start-of-frame markers, excluding C4, C8 and CC. After the line below, only C0,
                // C1, C2, C9 and CA are accepted.
                if (c >= 0xC0 && c <= 0xCF && c != 0xC4 && c != 0xC8 && c != 0xCC)
                {
                    if (p + 7 > s.Length) { why = "truncated JPEG"; return false; }
                    if (c is >= 0xC5 and <= 0xC7 or >= 0xCB or 0xC3)
                    { why = "unsupported JPEG type"; return false; }
                    // The frame header holds the length at p, one precision byte, then height at
                    // p+3 and width at p+5, which is why p + 7 bytes are required.
                    int h = BinaryPrimitives.ReadUInt16BigEndian(s.Slice(p + 3, 2));
                    int ww = BinaryPrimitives.ReadUInt16BigEndian(s.Slice(p + 5, 2));
                    // The count rises before the dimension check, so any second frame fails.
                    if (frames++ > 0) { why = "JPEG with several frames"; return false; }
                    if (h == 0 || ww == 0) { why = "JPEG dimensions"; return false; }
                    width = ww; height = h;
                }
                if (p + segLen > s.Length) { why = "truncated JPEG"; return false; }
                p += segLen;
            }
            if (frames == 0) { why = "JPEG without a frame"; return false; }
            return true;
        }
        if (s[0] == (byte)'R' && s[1] == (byte)'I' && s[2] == (byte)'F' && s[3] == (byte)'F' && len >= 30 &&
            s[8] == (byte)'W' && s[9] == (byte)'E' && s[10] == (byte)'B' && s[11] == (byte)'P')
        {
            kind = GlbImageKind.Webp;
            string fourCC = System.Text.Encoding.ASCII.GetString(s.Slice(12, 4));
            if (fourCC == "VP8X")
            {
                // animated WebP is flagged here and rejected.
                if ((s[20] & 0x02) != 0) { why = "animated WebP"; return false; }
                // The canvas size is stored as a 24-bit little-endian value minus one. For
                // example, bytes FF 03 00 give 1023 + 1 = 1024.
                width = 1 + (s[24] | s[25] << 8 | s[26] << 16);
                height = 1 + (s[27] | s[28] << 8 | s[29] << 16);
                return true;
            }
            if (fourCC == "VP8 ")
            {
                // 3-byte frame tag, then 0x9d 0x01 0x2a, then 14-bit width and height.
                if (s[23] != 0x9d || s[24] != 0x01 || s[25] != 0x2a) { why = "WebP frame tag"; return false; }
                // The mask drops the top two bits of each 16-bit field. For example, 0x0280 gives
                // 640.
                width = BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(26, 2)) & 0x3FFF;
                height = BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(28, 2)) & 0x3FFF;
                // The short-circuit returns true for a nonzero size; otherwise Fails sets why and
                // yields false.
                return width > 0 && height > 0 || Fails("WebP dimensions", out why);
            }
            if (fourCC == "VP8L")
            {
                // one byte 0x2f, then 14-bit width-1, 14-bit height-1, alpha and version bits.
                if (s[20] != 0x2f) { why = "WebP lossless tag"; return false; }
                uint bits = BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(21, 4));
                // Both fields store size minus one, so the results are at least 1 and need no zero
                // check.
                width = (int)(bits & 0x3FFF) + 1;
                height = (int)((bits >> 14) & 0x3FFF) + 1;
                return true;
            }
            why = "unknown WebP form"; return false;
        }
        why = "not PNG, JPEG or WebP"; return false;
    }

    /// <summary>
    /// Lets a failure reason be set inside a boolean expression.
    /// </summary>
    private static bool Fails(string what, out string why) { why = what; return false; }
}

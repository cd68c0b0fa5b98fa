namespace DorviTec.Net;

/// <summary>
/// Transport budget: one set of constants, imported by both ends: the
/// channel count, the map id, and how map chunks spread over the channels.
/// </summary>
public static class NetChannels
{
    /// <summary>
    /// MapChannel puts chunk 0 on channel 1, chunk 11 on 12, and chunk 12 back on 1. Channel 0
    /// never carries map chunks.
    /// </summary>
    public const int Map = 12;
    public const byte Count = 13;
    /// <summary>Chunks in flight on the map transfer: 64 x 1200 ~ 76 KB.</summary>
    public const int ChunksInFlight = 64;

    /// <summary>Spreads map chunks evenly over channels 1..12.</summary>
    public static byte MapChannel(long chunkIndex) => (byte)(1 + (int)(chunkIndex % Map));
}

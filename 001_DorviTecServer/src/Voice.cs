using System.Numerics;

namespace DorviTec.Server;

/// <summary>
/// A speaker's uplink throttle: a token bucket over voice packets. A client talking normally
/// stays well under the rate; a flood is dropped and struck, at most once a second.
/// </summary>
public sealed class VoiceGate
{
    /// <summary>Packets per second a speaker may send, and how many may come at once after a pause.</summary>
    public const double Rate = 40, Burst = 20;
    double _tokens = Burst, _at, _struckAt = double.MinValue;

    public bool AllowPacket(double now)
    {
        _tokens = Math.Min(Burst, _tokens + Math.Max(0, now - _at) * Rate);
        _at = now;
        if (_tokens < 1) return false;
        _tokens--;
        return true;
    }

    /// <summary>Called for a refused packet: true when the flood earns a strike (one per second of flooding).</summary>
    public bool FloodStrike(double now)
    {
        if (now - _struckAt < 1) return false;
        _struckAt = now;
        return true;
    }
}

/// <summary>
/// A listener's downlink: they hear at most <see cref="MaxSpeakers"/> voices at once. A speaker
/// who has been heard keeps the place while talking and frees it after a short silence.
/// </summary>
public sealed class VoiceListener
{
    public const int MaxSpeakers = 4;
    /// <summary>Seconds of silence after which a speaker's place is free again.</summary>
    public const double Silence = 0.5;
    readonly Dictionary<ushort, double> _heard = new();

    public bool Admit(ushort speaker, double now)
    {
        if (!_heard.ContainsKey(speaker))
        {
            foreach (var (id, at) in _heard.ToList())
                if (now - at > Silence) _heard.Remove(id);
            if (_heard.Count >= MaxSpeakers) return false;
        }
        _heard[speaker] = now;
        return true;
    }
}

public static class VoiceRules
{
    /// <summary>Whether a listener stands within the voice range of the speaker.</summary>
    public static bool InRange(Vector3 speaker, Vector3 listener, float range)
        => Vector3.DistanceSquared(speaker, listener) <= range * range;
}

/// <summary>The voice payload: one block of the client's codec, always PayloadBytes long.</summary>
public static class VoiceCodec
{
    public const int PayloadBytes = 243;

    public static bool Valid(byte[] payload) => payload.Length == PayloadBytes;
}

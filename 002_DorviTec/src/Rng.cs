namespace DorviTec;

/// <summary>
/// Small deterministic random source (SplitMix64). Integer arithmetic only, so a seed gives
/// the same numbers on every machine - client and server rebuild the same spread from a shot's
/// seed (Spread, Ballistics).
/// </summary>
public sealed class Rng
{
    private ulong _state;

    public Rng(ulong seed) { _state = seed; }

    /// <summary>Next 64 random bits.</summary>
    public ulong NextU64()
    {
        ulong z = _state += 0x9E3779B97F4A7C15;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    /// <summary>Uniform float in [0, 1).</summary>
    public float Next() => (NextU64() >> 40) * (1f / (1 << 24));   // 24 bits fit a float's mantissa exactly

    /// <summary>Uniform int in [min, maxExclusive); min when the range is empty.</summary>
    public int Range(int min, int maxExclusive)
        => maxExclusive <= min ? min : min + (int)(NextU64() % (ulong)((long)maxExclusive - min));

    /// <summary>Uniform float between min and max.</summary>
    public float Range(float min, float max) => min + Next() * (max - min);

    /// <summary>True with probability p.</summary>
    public bool Chance(float p) => Next() < p;

    /// <summary>
    /// 64-bit FNV-1a over the string's chars: the same text hashes the same in every process
    /// (string.GetHashCode is randomised per process).
    /// </summary>
    public static ulong Hash(string s)
    {
        ulong h = 14695981039346656037UL;
        foreach (char c in s)
        {
            h ^= c;
            h *= 1099511628211UL;
        }
        return h;
    }
}

/*
 * Deterministic 2D value noise: a hashed value at each integer lattice corner is blended across
 * the cell with a smoothstep curve, and Fbm sums octaves at rising frequency and halving
 * amplitude.
 */
using System;

namespace DorviTec.Map;

public static class Noise
{
    // Integer overflow is intended; the constants only need to spread the
    // bits.
    static float Hash(int x, int y)
    {
        int n = x * 374761393 + y * 668265263;
        n = (n ^ (n >>> 13)) * 1274126177;
        // Keeps the low 24 bits and divides by 2^24 − 1, giving a value from 0 to 1 inclusive.
        return ((n ^ (n >>> 16)) & 0xffffff) / 16777215f;
    }

    public static float Value(float x, float y)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float xf = x - xi, yf = y - yi;
        // Smoothstep 3t² − 2t³: 0.5 stays 0.5, 0.25 becomes 0.15625.
        xf = xf * xf * (3f - 2f * xf);
        yf = yf * yf * (3f - 2f * yf);
        float a = Hash(xi, yi);
        float b = Hash(xi + 1, yi);
        float c = Hash(xi, yi + 1);
        float d = Hash(xi + 1, yi + 1);
        return MathX.Lerp(MathX.Lerp(a, b, xf), MathX.Lerp(c, d, xf), yf) * 2f - 1f;
    }

    // The per-octave lacunarity is 2.03, not 2.
    public static float Fbm(float x, float y, int oct)
    {
        float sum = 0f, amp = 0.5f, freq = 1f;
        for (int i = 0; i < oct; i++)
        {
            sum += Value(x * freq, y * freq) * amp;
            freq *= 2.03f;
            amp *= 0.5f;
        }
        return sum;
    }
}

using System.Numerics;
using System.Security.Cryptography;
using DorviTec.Items;

namespace DorviTec.Combat;

/// <summary>Per-shot spread from a server-generated seed. Each pellet gets its own deterministic
/// stream, so the same seed reproduces the same shot pattern.</summary>
public static class Spread
{
    public static uint NewSeed() { Span<byte> b = stackalloc byte[4]; RandomNumberGenerator.Fill(b); return BitConverter.ToUInt32(b); }

    public static Vector3 Apply(Vector3 dir, float coneDeg, uint seed, int pellet, RCurve probability = null)
    {
        if (coneDeg <= 0) return dir;
        // Seed and pellet index are mixed, so each pellet has its own stream and the same pair
        // always repeats.
        var rng = new Rng((ulong)seed << 8 ^ (ulong)(pellet * 7919 + 17));
        // The square root spreads samples evenly over the disc's area rather than bunching them at
        // the centre.
        float u = MathF.Sqrt(rng.Next()); // uniform-area disc
        // optional probability curve: re-sample the radius until accepted, at most 8 attempts
        if (probability != null && !probability.Empty)
            for (int s = 0; s < 8; s++)
            {
                float pap = MathX.Clamp(probability.Eval(u, 1f), 0f, 1f);
                // The curve gives the chance of keeping this radius. After 8 rejections the last
                // sample is kept.
                if (rng.Next() <= pap) break;
                u = MathF.Sqrt(rng.Next());
            }
        // The cone is a full angle, so a 4° cone deviates at most 2°.
        float rad = MathX.Rad(coneDeg * .5f) * u, az = rng.Next() * MathF.PI * 2f;
        // Near-vertical aim switches the reference axis so the cross product does not collapse.
        var up = MathF.Abs(dir.Y) > .95f ? Vector3.UnitX : Vector3.UnitY;
        var right = Vector3.Normalize(Vector3.Cross(dir, up));
        var fwd = Vector3.Cross(right, dir);
        // offset on the aim plane scaled by tan(cone)
        var off = (right * MathF.Cos(az) + fwd * MathF.Sin(az)) * MathF.Tan(rad);
        return Vector3.Normalize(dir + off);
    }
}

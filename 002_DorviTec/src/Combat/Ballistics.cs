using System.Numerics;
using DorviTec.Items;

namespace DorviTec.Combat;

/// <summary>Projectile integration.</summary>
public static class Ballistics
{
    public const float Gravity = 9.81f;

    /// One substep. Returns displacement; caller casts segment.
    public static Vector3 Step(ref Vector3 pos, ref Vector3 vel, float gravityMul, float drag, float dt)
    {
        var old = pos;
        // Gravity is applied before drag, so drag also damps this step's fall.
        vel.Y -= Gravity * gravityMul * dt;
        vel -= vel * MathF.Min(1f, drag * dt); // drag caps at 1 else vel flips sign at high hz
        pos += vel * dt;
        return pos - old;
    }

    public static float Speed(WeaponDef w, uint seed, int pellet)
    {
        if (w.VelocitySpread <= 0) return w.ProjectileSpeed;
        // The shift and multiplier differ from Spread, so speed does not follow the direction
        // draws. The result lies within ±VelocitySpread.
        var rng = new Rng((ulong)seed << 12 ^ (ulong)(pellet * 104729 + 3));
        return w.ProjectileSpeed + (rng.Next() * 2 - 1) * w.VelocitySpread;
    }
}

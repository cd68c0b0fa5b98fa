using DorviTec.Items;

namespace DorviTec.Combat;

/// <summary>Damage scaling by hit area, range, armor and grade.</summary>
public static class DamageModel
{
    /// <summary>
    /// Leg and Foot take .75, and every other area except Head takes full damage.
    /// </summary>
    public static float AreaMul(HitArea a, float headMul) => a switch
    {
        HitArea.Head   => headMul,
        HitArea.Leg or HitArea.Foot => .75f,
        _ => 1f,
    };

    /// Range falloff. Guns (or weapons with a distance band) lerp between DamageMultipliers[0] and [1]
    /// across DamageDistances[0]..[1]; others fall from 1 to FalloffMin between FalloffStart and FalloffEnd.
    public static float Falloff(WeaponDef w, float dist)
    {
        float d0 = w.DamageDistances[0], d1 = w.DamageDistances[1];
        // The distance band applies to any gun, or to a non-gun whose band is non-empty. A gun
        // with an empty band gets a flat DamageMultipliers[0].
        if (w.Gun != null || d1 > d0)
        {
            if (d1 <= d0) return w.DamageMultipliers[0];
            // With band 10..50 and distance 30, the result is halfway between the two multipliers.
            return MathX.Lerp(w.DamageMultipliers[0], w.DamageMultipliers[1],
                MathX.Clamp((dist - d0) / (d1 - d0), 0f, 1f));
        }
        if (dist <= w.FalloffStart) return 1f;
        if (dist >= w.FalloffEnd) return w.FalloffMin;
        // The divisor is kept at 1 or more. With start 20, end 60, min .5 and distance 40, the
        // result is .75.
        return MathX.Lerp(1f, w.FalloffMin, (dist - w.FalloffStart) / MathF.Max(1f, w.FalloffEnd - w.FalloffStart));
    }

    /// Sum over non-zero damage types, each reduced by its protection (clamped to -1..1).
    /// `scale` multiplies raw damage before armor reduction.
    public static float Protected(float[] types, float[] prot, float scale = 1f)
    {
        if (types == null) return 0;
        float dmg = 0;
        for (int i = 0; i < types.Length; i++)
        {
            if (types[i] == 0) continue;
            // Missing protection counts as 0. -.5 raises damage by half, and 1 blocks the type
            // fully.
            float p = prot != null && i < prot.Length ? MathX.Clamp(prot[i], -1f, 1f) : 0;
            dmg += types[i] * scale * (1f - p);
        }
        return dmg;
    }

    /// Apply armor, then the per-area multiplier from `bones`, indexed by the area's bit.
    public static float Player(float[] types, HitArea? area, float[] bones, PlayerInventory inv, float scale = 1f)
    {
        float[] prot = inv?.ProtectionFor(area);
        float dmg = Protected(types, prot, scale);
        if (area is { } a && bones != null)
        { int bit = System.Numerics.BitOperations.Log2((uint)a); if (bit < bones.Length) dmg *= bones[bit]; }
        return dmg;
    }

    /// Single-type convenience (melee/bullet): puts `baseDmg` into the slot for `type`,
    /// applies armor, then the area multiplier.
    public static float Player(float baseDmg, HitArea area, float headMul, PlayerInventory inv, DamageType type)
    {
        // Melee, Explosion and Arrow get their own slots. Every other type goes into slot 9.
        float[] raw = new float[28]; raw[type switch { DamageType.Melee => 10, DamageType.Explosion => 16, DamageType.Arrow => 21, _ => 9 }] = baseDmg;
        return Protected(raw, inv?.ProtectionFor(area), 1f) * AreaMul(area, headMul);
    }

    public static float[] OneType(int type, float amount)
    { var r = new float[28]; r[type] = amount; return r; }

    /// Full damage up to minRadius, falling linearly to zero at radius.
    public static float RadiusFalloff(float dist, float minRadius, float radius) =>
        radius <= minRadius ? (dist <= radius ? 1 : 0)
        : 1f - MathX.Clamp((dist - minRadius) / (radius - minRadius), 0f, 1f);

    /// Explosion damage scale by target grade.
    public static float ExplosionGradeMul(int grade) => grade switch { 0 => 5f, 1 => 1.2f, 2 => 1f, _ => .92f };

    /// Melee damage scale by target grade.
    public static float MeleeGradeMul(int grade) => grade switch { 0 => 1f, 1 => .25f, 2 => .04f, 3 => .01f, _ => 0f };

    /// Bullet damage scale by target grade.
    public static float BulletGradeMul(int grade) => grade switch { 0 => .5f, 1 => .02f, _ => 0f };
}

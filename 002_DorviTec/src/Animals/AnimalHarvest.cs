using System;
using System.Collections.Generic;
using DorviTec.Items;

namespace DorviTec.Animals;

public static class AnimalHarvest
{
    /// <summary>The gather values of a melee swing that cuts meat, or null for anything else.
    /// Hammer and planner never harvest.</summary>
    public static RGather? Flesh(ItemDef? d)
    {
        // Returns null for a null item, a non-weapon or a non-melee weapon.
        if (d?.Weapon == null || d.Weapon.Kind != WeaponKind.Melee || d.Short is "hammer" or "building.planner")
            return null;

        // A tool with its own flesh gather block uses it, and only if it does damage.
        if (d.Weapon.RMelee?.Flesh is { } flesh)
            return flesh.GatherDamage > 0 ? flesh : null;

        // Otherwise any melee tool that gathers wood or stone cuts with fixed values.
        return d.Weapon.GatherWood > 0 || d.Weapon.GatherStone > 0
            ? new RGather { GatherDamage = 10, DestroyFraction = d.Short == "rock" ? .5f : .1f }
            : null;
    }

    /// <summary>The full yield of each kind, in table order.</summary>
    public static int[] Start(AnimalDef d)
    {
        var left = new int[d.Yield.Length];

        for (int i = 0; i < left.Length; i++)
            left[i] = d.Yield[i].Amount;

        return left;
    }

    /// <summary>One harvesting hit: lowers the corpse's health and hands out a share of each remaining yield in `got`.</summary>
    public static bool Hit(AnimalDef d, int[] left, ref float health, RGather? tool, List<(string Short, int Amount)> got)
    {
        got.Clear();
        if (tool == null || tool.GatherDamage <= 0 || health <= 0)
            return false; // not a swing that cuts flesh

        // Damage is clamped to the health left, and the share is relative to CorpseHealth.
        // Example: Boar, damage 10, so frac is 0.1. Leather takes 5, and a rock gives floor(2.5 +
        // 0.5) = 3.
        float dealt = MathF.Min(tool.GatherDamage, health);
        float frac = dealt / MathF.Max(1, d.CorpseHealth);
        health -= dealt;

        for (int i = 0; i < left.Length; i++)
        {
            if (left[i] <= 0)
                continue;

            // Each hit takes at least 1, but never more than what remains.
            int take = Math.Min(left[i], Math.Max(1, (int)MathF.Ceiling(d.Yield[i].Amount * frac)));

            // The killing cut takes everything that is left.
            if (health <= 0)
                take = left[i];

            left[i] -= take;

            int gave = (int)MathF.Floor(take * (1f - Math.Clamp(tool.DestroyFraction, 0f, 1f)) + .5f);
            // Yields of 10 or less never lose a cut entirely to rounding.
            if (gave <= 0 && take > 0 && d.Yield[i].Amount <= 10)
                gave = 1;

            if (gave > 0)
                got.Add((d.Yield[i].Short, gave));
        }

        if (Empty(left))
            health = 0; // nothing left to take

        return true;
    }

    public static bool Empty(int[] left)
    {
        foreach (int l in left)
        {
            if (l > 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Clamped to the range 0..1. Health above CorpseHealth still reads as 1.
    /// </summary>
    public static float Fraction(AnimalDef d, float health) => Math.Clamp(health / MathF.Max(1, d.CorpseHealth), 0, 1);
}

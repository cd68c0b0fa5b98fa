using System;

namespace DorviTec.Items
{
    /// <summary>
    /// How items wear out with use, and what it takes to mend them.
    /// </summary>
    public static class Durability
    {
        /// <summary>A thrown weapon is spent on throwing, so it does not wear.</summary>
        public static bool Wears(ItemDef d)
        {
            // Null, stackable and thrown items never wear; only a single, non-thrown weapon does.
            return d != null && !d.Stackable && d.Weapon != null && d.Weapon.Kind != WeaponKind.Throwable;
        }

        /// <summary>How many uses a weapon lasts from new.</summary>
        public static float Uses(ItemDef d)
        {
            WeaponDef w = d == null ? null : d.Weapon;
            if (w == null) return 1;
            switch (w.Kind)
            {
                // About four magazines, but a magazine that is simply too big for
                // the action no longer lasts longer than the gun does.
                case WeaponKind.Gun:
                    // A minigun's life is the rounds it fires, not the seconds it spins.
                    if (w.SpinUpTime > 0) return 2400;
                    // Four magazines, kept between 40 and the larger of 240 and two magazines. A
                    // 30-round mag gives 120 uses, a 5-round one 40, and a 100-round one 240.
                    return Math.Clamp(w.MagSize * 4, 40, Math.Max(240, w.MagSize * 2));
                // 60 shots a bow.
                case WeaponKind.Bow: return 60;
                // Never fewer than 12 uses, so a single-shot launcher gets 12.
                case WeaponKind.Launcher: return Math.Max(12, w.MagSize * 4);
                case WeaponKind.Melee:
                    if (d.Short == "rock") return 140;
                    if (w.GatherWood > 0 || w.GatherStone > 0) return 220;
                    return 160;
            }
            return 100;
        }

        /// <summary>
        /// Condition lost when something uses one up. Zero for things that are
        /// not wearable at all, which keeps every call site a one-liner.
        /// </summary>
        public static float PerUse(ItemDef d, float rate)
        {
            if (rate <= 0 || !Wears(d)) return 0;
            // Spreads one rate over the item's life. Rate 1 on a gun with 120 uses takes 1/120 of
            // its condition per use.
            return rate / Uses(d);
        }

        /// <summary>Anything that can wear out or run flat, and so can break.</summary>
        public static bool ShowsCondition(ItemDef d)
        {
            return Wears(d) || Diving.IsTank(d) || PlayerLights.IsNvg(d);
        }

        /// <summary>Anything that can be mended - the weapons and a night-vision set.</summary>
        public static bool Repairable(ItemDef d)
        {
            return Wears(d) || PlayerLights.IsNvg(d);
        }

        /// <summary>
        /// Below this you may not use it.
        /// </summary>
        public static bool Broken(Item it)
        {
            return it != null && Repairable(it.Def) && it.Condition <= 0;
        }

        /// <summary>
        /// What it costs to get this one back. A fraction of what it is made of,
        /// in proportion to how worn it is. Falls back to scrap rather than
        /// giving an item away.
        /// </summary>
        public static System.Collections.Generic.List<(ushort, int)> RepairCost(Item it)
        {
            var cost = new System.Collections.Generic.List<(ushort, int)>();
            // Anything at 0.999 or better counts as whole and gets an empty list.
            if (it == null || !Repairable(it.Def) || it.Condition >= 0.999f) return cost;
            // Clamped so a condition below 0 or above 1 cannot push the charge past the full cost.
            float lost = 1f - Math.Clamp(it.Condition, 0f, 1f);

            RCraft recipe = Crafting.Recipe(it.Def);
            if (recipe != null)
            {
                foreach (var ing in recipe.Ingredients)
                {
                    ItemDef d = ItemDefs.Get(ing.Item);
                    // Weapons and weapon mods in a recipe are not charged back.
                    if (d == null || d.Weapon != null || d.Short.StartsWith("weapon.mod")) continue;
                    // Each ingredient is at least 1. For example, 50 of an ingredient at half wear
                    // is 50 × 0.25 × 0.5 = 6.25, which rounds up to 7.
                    int n = Math.Max(1, (int)MathF.Ceiling(ing.Amount * RepairFraction * lost));
                    cost.Add((d.Id, n));
                }
            }
            // Used only when no ingredient was charged. Rarity 2 at half wear costs 40 × 0.5 × 3 =
            // 60 scrap.
            if (cost.Count == 0 && ItemDefs.Get("scrap") != null)
                cost.Add((ItemDefs.Get("scrap").Id, Math.Max(1, (int)MathF.Ceiling(ScrapPerRarity * lost * (1 + it.Def.Rarity)))));
            return cost;
        }

        /// <summary>The bench's share of what a thing cost when it was made.</summary>
        private const float RepairFraction = 0.25f;
        /// <summary>Scrap for a fully worn item per rarity step, when there is no recipe to go by.</summary>
        private const float ScrapPerRarity = 40f;

        /// <summary>"74%" - the same wording on an item, on a character and on a kill.</summary>
        public static string Text(Item it)
        {
            return $"{MathF.Round(Math.Clamp(it.Condition, 0f, 1f) * 100f):0}%";
        }
    }
}

#nullable disable

namespace DorviTec.Bots;

public static class BotCraftRules
{
    public const double ThinkSeconds = 3.0;
    public const double QuietSeconds = 5.0;
    public const int StockMeds = 3;
    public const int AmmoLow = 24;
    public const int AmmoTarget = 60;
    public const int MaxCrafts = 5;
    public const float HurtGap = 15f;
    public const float UnarmedMelee = 20f;

    // what a bot can make without a workbench, and how many it can
    public static bool Allowed(DorviTec.Items.ItemDef d)
        => d != null && DorviTec.Items.Crafting.CanCraft(d) && !DorviTec.Items.Crafting.NeedsWorkbench(d);

    /// <summary>
    /// How many times the recipe can be made from what count reports, limited by the scarcest
    /// ingredient. For example, 7 of an item needed 3 at a time gives 2. It is 0 for no recipe, no
    /// ingredients, an unknown ingredient or a non-positive amount.
    /// </summary>
    public static int Possible(DorviTec.Items.ItemDef d, System.Func<ushort, int> count)
    {
        DorviTec.Items.RCraft r = DorviTec.Items.Crafting.Recipe(d);
        if (r == null) return 0;
        int n = int.MaxValue;
        foreach (var i in r.Ingredients)
        {
            DorviTec.Items.ItemDef id = DorviTec.Items.ItemDefs.Get(i.Item);
            if (id == null || i.Amount <= 0) return 0;
            n = System.Math.Min(n, count(id.Id) / i.Amount);
        }
        return n == int.MaxValue ? 0 : n;
    }

    static DorviTec.Items.ItemDef[] _melee;
    /// <summary>
    /// Built once on first use and then cached. Highest damage comes first, and reach breaks ties,
    /// so the first craftable entry is the best one. The hammer is never a candidate.
    /// </summary>
    static DorviTec.Items.ItemDef[] Melee => _melee ??= System.Linq.Enumerable.ToArray(
        System.Linq.Enumerable.ThenByDescending(
            System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(DorviTec.Items.ItemDefs.All,
                d => d.Weapon is { Kind: DorviTec.Items.WeaponKind.Melee } && d.Id != DorviTec.Items.ItemDefs.Hammer && Allowed(d)),
                d => d.Weapon.Damage), d => d.Weapon.Reach));

    // the deficits in order, the first craftable one is picked
    public static BotCraftPick Choose(in BotCraftSituation s, System.Func<ushort, int> count)
    {
        // Nothing is crafted while a threat is recent or while a craft is already queued.
        if (!s.Quiet || s.Queued > 0) return default;

        // bleeding or hurt with no meds on hand
        if ((s.Bleeding || s.Health + s.HealPending < 85f) && s.Meds == 0)
            foreach (string sh in MedShorts)
            {
                var m = DorviTec.Items.ItemDefs.Get(sh);
                // The heal pass asks for one item only. The stock pass further down tops up to
                // StockMeds.
                if (Allowed(m) && Possible(m, count) > 0) return new(m, 1, BotCraftWhy.Heal);
            }

        // unarmed and no better than fists - a melee weapon worth having
        if (!s.Armed && s.BestMelee < UnarmedMelee)
            foreach (var w in Melee)
                if (w.Weapon.Damage > System.MathF.Max(10f, s.BestMelee) * 1.2f && Possible(w, count) > 0)
                    return new(w, 1, BotCraftWhy.Weapon);

        // carrying its gun and nearly dry - craft up towards the target
        if (s.GunAmmo != 0 && s.AmmoCarried < AmmoLow)
        {
            var ammo = DorviTec.Items.ItemDefs.Get(s.GunAmmo);
            if (ammo != null && Allowed(ammo))
            {
                // A yield of zero or less is treated as 1, so the division below cannot be by
                // zero.
                int per = System.Math.Max(1, DorviTec.Items.Crafting.Recipe(ammo).Amount);
                // Rounds up to whole crafts, then clamps to 1..MaxCrafts. Carrying 10 with 4 per
                // craft gives (60 - 10 + 3) / 4 = 13, which is clamped to 5.
                int want = System.Math.Clamp((AmmoTarget - s.AmmoCarried + per - 1) / per, 1, MaxCrafts);
                int have = System.Math.Min(want, Possible(ammo, count));
                if (have > 0) return new(ammo, have, BotCraftWhy.Ammo);
            }
        }

        // stock up on meds
        if (s.Meds < StockMeds)
            foreach (string sh in MedShorts)
            {
                var m = DorviTec.Items.ItemDefs.Get(sh);
                if (!Allowed(m)) continue;
                // Never crafts past StockMeds in total, and never more than the materials allow.
                int n = System.Math.Min(StockMeds - s.Meds, Possible(m, count));
                if (n > 0) return new(m, n, BotCraftWhy.Stock);
            }

        // nothing between it and the open - a barricade if it has the wood
        if (!s.HasCover)
        {
            var cover = DorviTec.Items.ItemDefs.Get("barricade.wood");
            if (cover != null && Allowed(cover) && Possible(cover, count) > 0) return new(cover, 1, BotCraftWhy.Cover);
        }

        return default;
    }

    public static float MedScore(DorviTec.Items.MedDef m, float health, float healPending, bool bleed)
    {
        // When bleeding, stopping the bleed (10) outweighs any instant heal, which only breaks
        // ties.
        float v = bleed ? (m.StopsBleed ? 10 : 0) + m.Instant * 0.05f
                        : m.Instant + m.OverTime * 0.7f; // over-time healing counts for less
        if (!bleed && health > 45f && m.Instant + m.OverTime > 60f) v *= 0.5f; // save the big one for later
        if (!bleed)
        {
            // with a small gap, prefer an item whose total heal is close to what's missing, so it wastes little
            float gap = 100f - health - healPending;
            float total = m.Instant + m.OverTime;
            // When not bleeding, an item that heals nothing scores 0 whatever the gap.
            if (total <= 0f) return 0f;
            // This replaces the score above, including the halving. For a gap of 30, a 20-heal
            // item scores 90, while a 50-heal item scores 100 - 20 - 10 = 70, so overshoot costs
            // 1.5 times as much as falling short.
            if (gap < 40f)
                v = 100f - System.MathF.Abs(total - gap) - (total > gap ? (total - gap) * 0.5f : 0f);
        }
        return System.MathF.Max(0f, v);
    }

    // only the materials this bot can turn into something it wants
    public static bool Ingredient(ushort material, in BotCraftSituation s)
    {
        // These limits (5 meds, 200 ammo) are looser than the ones Choose crafts at (3 and 24).
        // Materials are kept for a while after crafting stops.
        if (s.Meds < 5)
            foreach (string sh in MedShorts)
                if (Uses(DorviTec.Items.ItemDefs.Get(sh), material)) return true;
        if (s.GunAmmo != 0 && s.AmmoCarried < 200 && Uses(DorviTec.Items.ItemDefs.Get(s.GunAmmo), material)) return true;
        if (!s.Armed && s.BestMelee < UnarmedMelee)
            foreach (var w in Melee)
                if (w.Weapon.Damage > System.MathF.Max(10f, s.BestMelee) * 1.2f && Uses(w, material)) return true;
        return false;
    }

    static bool Uses(DorviTec.Items.ItemDef d, ushort material)
    {
        if (!Allowed(d)) return false;
        foreach (var i in DorviTec.Items.Crafting.Recipe(d).Ingredients)
            if (DorviTec.Items.ItemDefs.Get(i.Item)?.Id == material) return true;
        return false;
    }

    /// <summary>
    /// Order matters: in both med passes of Choose, the syringe is tried before the bandage.
    /// </summary>
    public static readonly string[] MedShorts = { "syringe.medical", "bandage" };
}

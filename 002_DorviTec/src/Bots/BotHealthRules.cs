#nullable disable

namespace DorviTec.Bots;

// Value of each heal source for a bot (0 = don't use it)
public static class BotHealthRules
{
    public const float WantGap = 10f;   // missing health worth healing
    public const double HealQuiet = 3d;   // seconds with no threat before healing

    // health still missing after what is already queued
    static float Gap(float health, float pending) => System.MathF.Max(0f, 100f - health - pending);

    public static float MedValue(float health, float pending, int medsCarried, float heal)
    {
        float gap = Gap(health, pending);
        // already carrying plenty and not badly hurt: another med is worth little
        if (medsCarried >= 8 && gap < 30f) return 0.4f;
        // Each med carried shrinks the gap term. At health 60 with nothing pending, 2 meds and a
        // 20 heal: 2.5 + 0.4 + 40 * 0.1 / 2 = 4.9.
        return 2.5f + heal * 0.02f + gap * 0.1f / (1f + medsCarried * 0.5f);
    }

    // only worth it while there is a real gap to fill
    public static float FoodValue(float health, float pending, float heal)
    {
        float gap = Gap(health, pending);
        // Zero when the item heals nothing or at most 5 is missing. Heals of 15 or more get the
        // full gap term.
        if (heal <= 0f || gap <= 5f) return 0f;
        return 1.6f + gap * 0.05f * System.MathF.Min(1f, heal / 15f);
    }

    public static float CrateBoost(float health, int medsCarried)
        => medsCarried == 0 && health < 85f ? 1f + (100f - health) / 100f : 1f;

    public static bool HealNow(float health, float pending, bool threat, double sinceThreat)
        => !threat && sinceThreat > HealQuiet && health + pending < 99f;

    /// <summary>
    /// Only while calories are below 97% of the maximum.
    /// </summary>
    public static bool EatToHeal(float health, float calories, float heal)
        => heal > 0f && health < 97f && calories < DorviTec.Items.Metabolism.CaloriesMax * 0.97f;

    public static bool WantsMed(float health, float pending, int medsCarried)
        => Gap(health, pending) > WantGap;
}

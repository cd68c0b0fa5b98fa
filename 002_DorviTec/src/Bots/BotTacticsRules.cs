#nullable disable

namespace DorviTec.Bots;

// Retreating, and when a settled Hard aimer will fire at range.
public static class BotTacticsRules
{
    public const float RetreatHealthMedium = 30f;
    public const float RetreatHealthHard = 45f;
    public const float RetreatMinDist = 12f;
    public const double RetreatSeconds = 6d;
    public const double RetreatEvery = 20d;

    // radius of the weapon's spread at this distance
    public static float SpreadAt(DorviTec.Items.WeaponDef w, float dist) => dist * System.MathF.Tan(MathX.Rad(w.AimCone * w.AdsCone));

    public const float HardMaxSpread = 1.3f;
    public const float HardShotgunRange = 22f;

    // would a settled Hard aimer fire at this spacing? shotguns by range, other guns by spread
    public static bool HardWouldFire(DorviTec.Items.WeaponDef w, float dist)
    {
        // A missing weapon or one that isn't a gun always fires.
        if (w == null || w.Kind != DorviTec.Items.WeaponKind.Gun) return true;
        // Multi-pellet guns are judged only by distance and ignore spread.
        if (w.Pellets > 1) return dist <= HardShotgunRange;
        // Other guns fire only while the spread radius at this distance is at most 1.3.
        return SpreadAt(w, dist) <= HardMaxSpread;
    }
}

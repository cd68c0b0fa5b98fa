/*
 * Turns a difficulty setting into a concrete bot tier and gives each tier its tuning numbers.
 * TryParse and Name both index the Names array. Pick resolves a difficulty to a tier, rolling for
 * Mixed. The other functions look up skill band, reaction, opening miss, sight and settled aim
 * error by tier, most of them also using a skill value.
 */
#nullable disable

namespace DorviTec.Bots;

public static class BotDifficultyRules
{
    public static readonly string[] Names = { "easy", "medium", "hard", "mixed" };

    public static bool TryParse(string s, out BotDifficulty d)
    {
        d = BotDifficulty.Mixed;
        // Matching ignores case and surrounding spaces. A null input trims to null and matches
        // nothing, so d stays Mixed and the method returns false.
        int i = System.Array.FindIndex(Names, n => System.StringComparer.OrdinalIgnoreCase.Equals(n, s?.Trim()));
        if (i < 0) return false;
        // The position in Names is used as the enum value, so "hard" at index 2 becomes
        // BotDifficulty value 2.
        d = (BotDifficulty)(byte)i;
        return true;
    }

    public const float MixEasy = 0.35f, MixMedium = 0.4f;

    /// <summary>
    /// For Mixed, a roll below 0.35 gives Easy, below 0.75 gives Medium and anything else gives
    /// Hard, so a roll of 0.5 lands on Medium.
    /// </summary>
    public static BotTier Pick(BotDifficulty d, Rng rng) => d switch
    {
        BotDifficulty.Easy => BotTier.Easy,
        BotDifficulty.Medium => BotTier.Medium,
        BotDifficulty.Hard => BotTier.Hard,
        _ => rng.Next() switch
        {
            < MixEasy => BotTier.Easy,
            < MixEasy + MixMedium => BotTier.Medium,
            _ => BotTier.Hard,
        },
    };

    // the tier's skill band
    public static (float lo, float hi) SkillRange(BotTier t) => t switch
    {
        BotTier.Easy => (0.10f, 0.30f),
        BotTier.Medium => (0.45f, 0.65f),
        _ => (0.82f, 1f),
    };

    public static float ReactSeconds(BotTier t, float skill) => t switch
    {
        BotTier.Easy => MathX.Lerp(1.10f, 0.80f, skill),
        BotTier.Medium => MathX.Lerp(0.60f, MixMedium, skill),
        _ => MathX.Lerp(0.30f, 0.18f, skill),
    };

    public static float OpeningMissFull(BotTier t, float skill) => t switch
    {
        BotTier.Easy => 2.6f,
        BotTier.Medium => MathX.Lerp(1.8f, 1.4f, skill),
        _ => MathX.Lerp(1.1f, 0.8f, skill),
    };

    public static float OpeningSeconds(BotTier t) => t switch
    {
        BotTier.Easy => 1.8f,
        BotTier.Medium => 1.0f,
        _ => 0.6f,
    };

    public static float SightScale(BotTier t) => t switch
    {
        BotTier.Easy => 0.7f,
        BotTier.Medium => 0.9f,
        _ => 1f,
    };

    public static float SettledError(BotTier t, float skill) => t switch
    {
        BotTier.Easy => MathX.Lerp(2.2f, 1.6f, skill),
        BotTier.Medium => MixMedium * (1.2f - skill),
        _ => MathX.Lerp(0.25f, 0.12f, skill),
    };

    public static string Name(BotTier t) => Names[(int)t];
}

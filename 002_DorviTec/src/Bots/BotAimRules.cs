using System;
using DorviTec.Combat;
using DorviTec.Physics;

namespace DorviTec.Bots;

/// <summary>
/// The arithmetic behind bot gun control — how far off line each shot lands, how far a bot sees and how fast it turns — kept out of
/// <see cref="Bot"/> so it can be asserted without standing up the whole client.
/// </summary>
public static class BotAimRules
{
	/// <summary>Line up this long before burning a round.</summary>
	public const float ReacquireAfter = 3f;
	/// <summary>The first round is a look, not a shot: bots do not pull the trigger the instant the sights come onto a man.</summary>
	public const float OpeningSeconds = 1f;

	public const float FoliageSeeThrough = 8f;
	public const float MuzzleFlashRange = 60f;
	public const float FoliageSeeThroughProne = 3f;
	/// <summary>How far a bot LOOKS, by stance and ground.</summary>
	public const float SeeStanding = 150f;
	public const float SeeCrouched = 110f;
	public const float SeeCrouchedGrass = 60f;
	public const float SeeProne = 45f;
	public const float SeeProneGrass = 14f;
	/// <summary>A crawling man is seen from further off than one lying still.</summary>
	public const float CrawlSeen = 1.6f;
	/// <summary>A man already known is seen from twice as far.</summary>
	public const float KnownSeen = 2f;

	/// <summary>Turn rate while fighting at skill 0, degrees per second.</summary>
	public const float TurnSlow = 200f;
	/// <summary>Turn rate while fighting at skill 1: a 180° turn needs ~0.5 s.</summary>
	public const float TurnFast = 360f;
	/// <summary>Turn rate when not fighting.</summary>
	public const float TurnWalking = 540f;

	public const float ShotOnAim = 4f;
	public const float SwingOnAim = 25f;
	public const float BodyReach = 0.35f;

	/// <summary>How far a bot sees a target, by stance, grass cover, movement and whether he is already known — never beyond <see cref="SeeStanding"/>.</summary>
	public static float SightRange(bool prone, bool crouched, float grass, bool moving, bool known)
	{
		// Clamped so the lerp never runs past the bare-ground or full-grass values.
		grass = MathX.Clamp01(grass);
		// Example: prone in half grass, crawling and known gives lerp(45, 14, 0.5) = 29.5, then
		// ×1.6 = 47.2, then ×2 = 94.4, which is under the 150 cap.
		float r = prone ? MathX.Lerp(SeeProne, SeeProneGrass, grass)
			: crouched ? MathX.Lerp(SeeCrouched, SeeCrouchedGrass, grass)
			: SeeStanding;
		if (prone && moving) r *= CrawlSeen;
		// Same factor as KnownSeen.
		if (known) r *= 2f;
		// Standing range is the ceiling even after the multipliers.
		return MathF.Min(r, SeeStanding);
	}

	/// <summary>Radians a bot may turn in one tick (1/30 s).</summary>
	public static float TurnStep(bool fighting, float skill) => MathX.Rad((fighting ? MathX.Lerp(TurnSlow, TurnFast, MathX.Clamp01(skill)) : TurnWalking)) * (1f / 30f); // Tick.Dt
	/// <summary>
	/// Miss is full at or before the first shot. It then shrinks with the square of the remaining
	/// fraction and is zero once OpeningSeconds(tier) has passed.
	/// </summary>
	public static float OpeningMiss(double secondsSinceFirstShot, float skill, BotTier tier)
	{
		if (secondsSinceFirstShot <= 0) return BotDifficultyRules.OpeningMissFull(tier, skill);
		float t = 1 - (float)secondsSinceFirstShot / BotDifficultyRules.OpeningSeconds(tier);
		return t <= 0 ? 0 : BotDifficultyRules.OpeningMissFull(tier, skill) * t * t;
	}

	/// <summary>Back-compat overload for callers that don't have a tier.</summary>
	public static float OpeningMiss(double secondsSinceFirstShot, float skill)
	{
		// Skill 0 gives 1.8 and skill 1 gives 1.1.
		float full = MathX.Lerp(1.8f, 1.1f, MathX.Clamp01(skill));
		if (secondsSinceFirstShot <= 0) return full;
		// Example: at skill 0, half a second in, t = 0.5 and miss = 1.8 × 0.25 = 0.45. From one
		// second on it is 0.
		float t = 1 - (float)secondsSinceFirstShot / OpeningSeconds;
		return t <= 0 ? 0 : full * t * t;
	}

	/// <summary>Where on a target to shoot, from height above the feet (metres). ONE place for the chest line, or bot and tool disagree.</summary>
	public static float StanceHeight(MoveMode mode, bool crouched, bool prone)
		=> mode == MoveMode.Downed ? 0.30f : prone ? 0.25f : crouched ? 0.9f : 1.3f;
}

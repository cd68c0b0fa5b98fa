/*
 * Holds the distances and rules bots use for squad spacing, revives, boat boarding, trips and safe
 * zones. Every member depends only on its arguments and the constants, except BoatReachable, which
 * samples water and ground heights from the map.
 */
#nullable disable
using System.Numerics;
using DorviTec.Map;

namespace DorviTec.Bots;

// Squad spacing, revives, boat trips and safe zones.
public static class BotTeamRules
{
    public const float LeashCatchUp = 40f;
    public const float LeashHome = 16f;
    public const float LootLeash = 36f;
    public const float VehicleCatchUp = 22f;
    public const float BotReviveRange = 60f;
    public const float HumanReviveRange = 450f;
    public const float ReviveThreatRange = 60f;
    public const float BotTripMax = 450f;
    public const float HumanTripMax = 1600f;
    public const float SpreadMin = 8f;
    public const float SpreadMax = 25f;
    public const float MateGap = 2.5f;
    public const float BoardRange = 32f;
    public const float BoardSpeed = 4.5f;
    public const float StuckSeconds = 3f;
    public const float StoppedLeave = 18f;
    public const float WadeDepth = 0.9f;
    public const float TripSpeed = 5f;

    // each slot gets its own angle around the leader, turned a little every round, at a pseudo-random distance
    public static Vector3 SpreadOffset(int slot, int count, int round)
    {
        count = System.Math.Max(1, count);
        float turn = round * 2.399f;
        // With count clamped to at least 1, slots are spread evenly around the leader. With 4
        // slots, slot 0 in round 0 sits at 0.5 * 2π / 4 ≈ 0.785 rad, and each round adds another
        // 2.399 rad.
        float angle = (slot + 0.5f) * 6.2831855f / count + turn;
        // The fractional part of a scaled sine gives r in [0, 1), so dist falls between SpreadMin
        // and SpreadMax.
        float r = Fract(System.MathF.Sin(slot * 12.9898f + round * 78.233f) * 43758.547f);
        float dist = SpreadMin + r * (SpreadMax - SpreadMin);
        return new Vector3(System.MathF.Cos(angle) * dist, 0f, System.MathF.Sin(angle) * dist);
    }

    static float Fract(float x) => x - System.MathF.Floor(x);

    // within reach of the boat, or shallow enough to wade somewhere on the line to it
    public static bool BoatReachable(GameMap map, Vector3 from, Vector3 boat, float reach)
    {
        var dir = new Vector3(from.X - boat.X, 0f, from.Z - boat.Z);
        float len = dir.Length();
        if (len <= reach) return true;
        dir /= len;
        // Samples one unit apart, starting at reach and moving along the line from the boat toward
        // the bot. Water no deeper than WadeDepth above the ground counts as wadeable. The loop
        // gives up once t passes reach + 14, so only about 15 units beyond reach are tried.
        for (float t = reach; t <= len; t++)
        {
            float x = boat.X + dir.X * t;
            float z = boat.Z + dir.Z * t;
            if (map.WaterLevel(x, z) - map.Height(x, z) <= WadeDepth) return true;
            if (t > reach + 14f) return false;
        }
        return false;
    }

    public static bool FollowsHumans(GameMode m)
        => m != GameMode.Solo && Modes.TeamSize(m) <= 8;

    /// <summary>
    /// A human's trip of 1000 + 500 fits under its 1600 cap, while a bot's trip is capped at 450.
    /// </summary>
    public static bool TripOk(bool human, float toSkull, float skullToShop)
        => toSkull + skullToShop <= (human ? HumanTripMax : BotTripMax);

    public static float ReviveFightRange(bool human, float mateDistance)
    {
        if (!human) return SpreadMax;
        return mateDistance < 4f ? 6f : 12f;
    }

    /// <summary>
    /// Returns 0 when there are no call-back zones or the phase is past them. In the last phase
    /// before that, it returns the remaining shrink time divided by speed, with speed floored at 1:
    /// shrinkEnd 120, zoneTime 90 and speed 2 give 15. Earlier phases return float.MaxValue.
    /// </summary>
    public static float RecallSecondsLeft(int zonePhase, int callBackZones, float zoneTime, float shrinkEnd, float speed)
    {
        if (callBackZones <= 0 || zonePhase >= callBackZones) return 0f;
        if (zonePhase >= callBackZones - 1)
            return System.MathF.Max(0f, (shrinkEnd - zoneTime) / System.MathF.Max(1f, speed));
        return float.MaxValue;
    }

    public static bool SafeZoneUsable(byte state, float distance)
        => state == 0 || state == 1 && distance < 100f;

    public static bool SafeZoneLeaveNow(byte state, bool shrinking, float circleRadius, float distToCircleCentre, float zoneRadius)
        => state >= 1 || shrinking && circleRadius - distToCircleCentre < zoneRadius + 150f + 90f;

    /// <summary>
    /// A human allows two nearer bots before it is no longer this bot's turn, and a bot allows one.
    /// </summary>
    public static bool MyTurn(int botsNearer, bool human)
        => botsNearer < (human ? 2 : 1);
}

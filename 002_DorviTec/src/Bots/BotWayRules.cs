#nullable disable

namespace DorviTec.Bots;

// Navigation: when a bot tries a different way around a wall, and ladders.
public static class BotWayRules
{
    public const int StuckBeforeRoute = 2;
    public const float RouteMinDistance = 6f;  // nearer than this, steering beats A* to the same doorstep

    public const float Underground = 2.5f;

    public const float LadderSearch = 60f;
    public const float LadderTry = 45f;
    public const float LadderSkip = 90f;

    // what qualifies a ladder segment as a way up from this height
    public static bool LadderLeadsUp(float bottom, float top, float y)
        => bottom <= y + 1.2f && top >= y + 2f;
}

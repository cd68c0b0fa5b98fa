namespace DorviTec.Map;

/// <summary>
/// Weather of the sky. The values index SkyRules.WeatherNames and travel as a byte in MatchInfo, so
/// the order is fixed.
/// </summary>
public enum Weather : byte
{
    Auto,
    Clear,
    Overcast,
    Fog,
    Rain,
    Storm,
}

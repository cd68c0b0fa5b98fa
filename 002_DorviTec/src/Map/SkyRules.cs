using System;
using System.Numerics;

namespace DorviTec.Map;

/// <summary>Расписание дня/погоды — копия SkyRules.cs плагина.</summary>
public static class SkyRules
{
    /// <summary>
    /// -1 means no fixed hour: NormalizeHour and HourAt return it, and Clock prints "default".
    /// </summary>
    public const float DefaultHour = -1f;
    public const float NoonTilt = 40f;

    /// <summary>
    /// Any byte past the table reads as "auto".
    /// </summary>
    public static string Name(Weather w) =>
        (byte)w < WeatherNames.Length ? WeatherNames[(byte)w] : "auto";

    /// <summary>Вход конфига/команды → погода. Синонимы сверх имён.</summary>
    public static bool TryParseWeather(string s, out Weather w)
    {
        w = Weather.Auto;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim().ToLowerInvariant();
        // Synonyms collapse to a table name first, so the index found below is also the Weather
        // value.
        if (s is "cloudy" or "clouds") s = "overcast";
        else if (s is "foggy" or "mist") s = "fog";
        else if (s == "rainy") s = "rain";
        else if (s is "thunder" or "thunderstorm") s = "storm";
        else if (s is "sunny" or "fair") s = "clear";
        else if (s is "default" or "normal") s = "auto";
        // The cast relies on the Weather members having the same order as WeatherNames.
        var i = Array.IndexOf(WeatherNames, s);
        if (i < 0) return false;
        w = (Weather)i;
        return true;
    }

    /// <summary>Час в допустимых рамках: любое конечное число по модулю суток, мусор → -1.</summary>
    public static float NormalizeHour(float h)
    {
        // NaN, infinity and negatives become -1; other values wrap, so 25.5 gives 1.5 and 24 gives
        // 0.
        if (!float.IsFinite(h) || h < 0f) return DefaultHour;
        h %= 24f;
        return h;
    }

    /// <summary>
    /// Ход времени: старт <paramref name="start"/>, дальше <paramref name="dayLengthMinutes"/>
    /// минут на полные сутки.
    /// </summary>
    public static float HourAt(float start, float dayLengthMinutes, double elapsed)
    {
        start = NormalizeHour(start);
        // With no start hour, or a day length that is not positive and finite, the clock stands
        // still at start.
        if (start < 0f || dayLengthMinutes <= 0f || !float.IsFinite(dayLengthMinutes)) return start;
        // elapsed is in seconds: start 12 with a 60-minute day gives 12 + 900·24/3600 = 18 after
        // 900 s.
        return (float)((start + elapsed * 24.0 / (dayLengthMinutes * 60.0)) % 24.0);
    }

    /// <summary>Имена погоды: индексы стабильны, это RPC-байты и конфиг.</summary>
    public static readonly string[] WeatherNames =
        ["auto", "clear", "overcast", "fog", "rain", "storm"];

    /// <summary>Кривая дня — копия SkyRules.cs плагина, менять только парой: наклон орбиты фикс.</summary>
    public static Vector3 SunDir(float hour)
    {
        // Hour 6 maps to angle 0 (Y 0, sunrise), 12 to π/2 (Y ≈ 0.77), 18 to π (sunset) and
        // midnight to Y ≈ -0.77. The 40° tilt is a literal, so editing NoonTilt does not move the
        // orbit.
        var a = (hour - 6f) / 12f * MathF.PI;
        var tilt = 40f * MathF.PI / 180f;
        return Vector3.Normalize(new Vector3(MathF.Cos(a), MathF.Sin(a) * MathF.Cos(tilt), MathF.Sin(a) * MathF.Sin(tilt)));
    }

    private static float Smooth(float e0, float e1, float x)
    {
        // Requires e1 > e0, since equal edges would divide by zero. The result eases from 0 at e0
        // to 1 at e1.
        float t = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>0..1: насколько светло (округ рассвет/закат).</summary>
    public static float Daylight(float hour) => Smooth(-0.1f, 0.25f, SunDir(hour).Y);

    /// <summary>Интенсивность заливки солнцем.</summary>
    public static float SunLight(float hour) => Smooth(0f, 0.3f, SunDir(hour).Y);

    /// <summary>0..1: насколько луна выше горизонта (противоположность солнцу).</summary>
    public static float MoonLight(float hour) => Smooth(0.02f, 0.3f, -SunDir(hour).Y);

    /// <summary>Время дня как ЧЧ:ММ; отрицательный час — "default".</summary>
    public static string Clock(float hour)
    {
        if (hour < 0f) return "default";
        // Rounded to the minute and wrapped, so 23.999 gives "00:00" and 13.5 gives "13:30".
        int m = ((int)MathF.Round(hour * 60f)) % 1440;
        return $"{m / 60:00}:{m % 60:00}";
    }

    /// <summary>Погода → сила грозы.</summary>
    public static float StormOf(Weather w) => w switch
    {
        Weather.Rain => 0.5f,
        Weather.Storm => 1f,
        _ => 0f,
    };
}

namespace DorviTec;

/// <summary>Team layout and names of each GameMode.</summary>
public static class Modes
{
    /// <summary>Display and config name, e.g. "Duo".</summary>
    public static string Name(GameMode m) => m.ToString();

    /// <summary>Case-insensitive match on a mode name ("solo", "Duo", ...); numbers are refused.</summary>
    public static bool TryParse(string? s, out GameMode mode)
    {
        s = s?.Trim();
        foreach (var m in Enum.GetValues<GameMode>())
            if (string.Equals(Name(m), s, StringComparison.OrdinalIgnoreCase)) { mode = m; return true; }
        mode = GameMode.Solo;
        return false;
    }

    /// <summary>Most players one team may hold.</summary>
    public static int TeamSize(GameMode m) => m switch
    {
        GameMode.Duo => 2,
        GameMode.Quad => 4,
        GameMode.Squad => 8,
        GameMode.Team => (Game.MaxPlayers + 1) / 2,     // two halves of the server
        GameMode.Pve => Game.MaxPlayers,                // everyone against the scientists
        _ => 1,                                         // Solo, Training
    };

    /// <summary>Teams needed to seat the given number of players.</summary>
    public static int TeamCount(GameMode m, int players) => m switch
    {
        GameMode.Team => 2,
        GameMode.Pve => 1,
        _ => Math.Max(1, (players + TeamSize(m) - 1) / TeamSize(m)),
    };

    public static string TeamName(GameMode m, int team) => m == GameMode.Solo ? $"Player {team + 1}" : $"Team {team + 1}";

    /// <summary>Players fight against the world together, not against each other.</summary>
    public static bool Coop(GameMode m) => m == GameMode.Pve;

    /// <summary>A mode with mates knocks players down first, so a mate can revive them.</summary>
    public static bool HasDowned(GameMode m) => TeamSize(m) > 1;
}

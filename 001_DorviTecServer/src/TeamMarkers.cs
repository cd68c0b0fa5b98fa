using System.Numerics;

namespace DorviTec.Server;

/// <summary>Map markers: who sees whose pin, and where a pin may go.</summary>
public static class TeamMarkers
{
    /// <summary>
    /// A player always sees their own pin; others only a team mate's, and never in solo or
    /// while either side has no team yet (-1).
    /// </summary>
    public static bool Shares(ushort owner, int ownerTeam, ushort viewer, int viewerTeam, bool solo)
        => owner == viewer || !solo && ownerTeam >= 0 && ownerTeam == viewerTeam;

    /// <summary>A pin must be a real point on the map: finite and within ±half on X and Z.</summary>
    public static bool Valid(Vector3 at, float half)
        => float.IsFinite(at.X) && float.IsFinite(at.Y) && float.IsFinite(at.Z)
           && MathF.Abs(at.X) <= half && MathF.Abs(at.Z) <= half;
}
